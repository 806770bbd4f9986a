using ModelContextProtocol.Protocol;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Autodesk.AutoCAD.Mcp.InProcess
{
    /// <summary>
    /// Represents the top-level JSON structure of content from the ADP SDK embedded resource.
    /// </summary>
    internal class AdpSdkRequest
    {
        /// <summary>
        /// Gets or sets the collection of MCP server configurations.
        /// </summary>
        [JsonPropertyName("mcpServers")]
        public Dictionary<string, JsonElement> McpServers { get; set; } = new Dictionary<string, JsonElement>();
    }

    /// <summary>
    /// Converts embedded AutoCAD MCP Server configuration to request format.
    /// </summary>
    public static class AdpSdkMessageConverter
    {
        /// <summary>
        /// Parses JSON from mcpServers field and deserializes to JsonRpcMessage objects
        /// </summary>
        /// <param name="adpSdkMessage">The ADP SDK message containing mcpServers field in JSON format</param>
        /// <returns>Dictionary of message names and their corresponding JsonRpcMessage objects</returns>
        public static Dictionary<string, JsonRpcMessage> ParseAdpSdkRequest(string adpSdkMessage)
        {
            // Property names are matched case-insensitively, so both "mcpServers" and "McpServers"
            // are accepted at the top level.
            var request = JsonSerializer.Deserialize<AdpSdkRequest>(adpSdkMessage, JsonOptions);

            if (request?.McpServers == null)
            {
                throw new ArgumentException("Invalid ADPSDK message format: missing mcpServers");
            }

            var result = new Dictionary<string, JsonRpcMessage>();
            foreach (var (messageName, messageData) in request.McpServers)
            {
                try
                {
                    // Each server entry is parsed from its raw text with default options, not
                    // JsonOptions, so the case-insensitive matching above does not apply to it.
                    var jsonRpcMessage = JsonSerializer.Deserialize<JsonRpcMessage>(messageData.GetRawText());
                    // An entry that parses to null (a JSON null) is skipped instead of being added
                    // to the result.
                    if (jsonRpcMessage != null)
                    {
                        result[messageName] = jsonRpcMessage;
                    }
                }
                catch (JsonException ex)
                {
                    // The first malformed entry aborts the whole parse and reports that server's
                    // name. Entries already parsed are discarded.
                    throw new ArgumentException($"Invalid MCP request for server '{messageName}': {ex.Message}", ex);
                }
            }

            return result;
        }

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };
    }
}
