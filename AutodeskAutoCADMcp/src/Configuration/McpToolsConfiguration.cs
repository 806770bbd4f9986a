using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.Mcp.Common.Util;

namespace Autodesk.AutoCAD.Mcp.Configuration;

/// <summary>
/// Configuration model for MCP tools enable/disable flags.
/// </summary>
public class McpToolsConfiguration
{
    /// <summary>
    /// List of tool names that should be enabled.
    /// </summary>
    public string[] EnabledTools { get; set; } = Array.Empty<string>();
    
    /// <summary>
    /// List of tool names that should be disabled.
    /// </summary>
    public string[] DisabledTools { get; set; } = Array.Empty<string>();
    
    /// <summary>
    /// Whether to enable all tools by default.
    /// </summary>
    public bool EnableAllToolsByDefault { get; set; } = true;

    /// <summary>
    /// Whether to enable experimental features. If false, experimental tools and features will be disabled.
    /// </summary>
    public bool EnableExperimentalFeatures { get; set; } = false;

    /// <summary>
    /// JSON compression settings for optimizing response size.
    /// </summary>
    public JsonCompressionSettings JsonCompression { get; set; } = new();
    
    /// <summary>
    /// Whether to add debug logging information, such as execution time, to tool responses.
    /// </summary>
    public bool EnableDebugLogging { get; set; } = false;

    /// <summary>
    /// Whether to enable HTTP server.
    /// </summary>
    public bool EnableHttpServer { get; set; } = false;

    /// <summary>
    /// Default configuration.
    /// </summary>
    public static McpToolsConfiguration Default => new McpToolsConfiguration();
    
    /// <summary>
    /// Saves this configuration to a file in the root configuration format.
    /// </summary>
    /// <param name="filePath">Path where to save the file</param>
    /// <returns>True if successfully saved</returns>
    public bool SaveToFile(string filePath)
    {
        try
        {
            // GetDirectoryName gives null or empty for a bare file name, so no directory is
            // created and the file is written relative to the working directory.
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            var root = new McpToolsConfigurationRoot
            {
                ToolsConfiguration = this
            };
            
            // Properties are written in camel case; LoadFromFile reads names case-insensitively,
            // so the files it writes load back correctly.
            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            
            var json = JsonSerializer.Serialize(root, jsonOptions);
            File.WriteAllText(filePath, json);
            return true;
        }
        catch (System.Exception)
        {
            // Any I/O or serialization error is reported only as false; the reason is lost.
            return false;
        }
    }
    
    /// <summary>
    /// Loads configuration from a file in the root configuration format.
    /// </summary>
    /// <param name="filePath">Path to the file to load</param>
    /// <returns>Loaded configuration or null if failed</returns>
    public static McpToolsConfiguration? LoadFromFile(string filePath)
    {
        try
        {
            // A missing file returns null just like invalid JSON, so callers cannot tell the two
            // cases apart.
            if (!File.Exists(filePath))
                return null;
                
            var json = File.ReadAllText(filePath);
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            
            // Only properties under the toolsConfiguration root are read; a file holding a bare
            // configuration object yields a default configuration, not null.
            var root = JsonSerializer.Deserialize<McpToolsConfigurationRoot>(json, jsonOptions);
            return root?.ToolsConfiguration;
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}

/// <summary>
/// Root configuration model that wraps tools configuration for JSON file structure.
/// </summary>
public class McpToolsConfigurationRoot
{
    /// <summary>
    /// The tools configuration section.
    /// </summary>
    public McpToolsConfiguration ToolsConfiguration { get; set; } = new McpToolsConfiguration();
}
