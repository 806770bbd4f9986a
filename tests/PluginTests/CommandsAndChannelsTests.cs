/*
 * Each test runs the host runner through HostProcess and checks the text it prints. Run takes the
 * whole input at once and returns the exit code and the output, while StartSession keeps the
 * runner alive so a test can Type more lines, WaitFor a regex match in the output, and End it. The
 * input mixes three kinds of lines: MCP JSON-RPC requests, lines starting with @ that act as
 * palette messages, and host commands followed by the answers to their prompts. Settings reach the
 * plug-in through the ACMCP_TOOLS_CONFIG_FILE variable, which ConfigFile points at a fresh
 * temporary file.
 */
using System.Net.Http;
using System.Text;
using Xunit;

namespace PluginTests;

/// <summary>
/// The plug-in's commands and channels, typed into the host runner: MCPCONFIG, the HTTP server,
/// file_save, the selection context, result formatting and the stop on QuitWillStart.
/// Tests that start the HTTP server share a collection, so they never race for its port.
/// </summary>
[Collection("http")]
public class CommandsAndChannelsTests
{
    /// <summary>
    /// Each call writes to a file with its own GUID in the name, so tests never read or overwrite
    /// each other's settings.
    /// </summary>
    private static Dictionary<string, string> ConfigFile(string json)
    {
        var path = Path.Combine(Path.GetTempPath(), $"acmcp-config-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        return new() { ["ACMCP_TOOLS_CONFIG_FILE"] = path };
    }

    [Fact]
    public void McpConfigModifiesWritesResetsLoadsAndShowsAndTheFileLimitsTheTools()
    {
        // The tools/list request comes first in the input, so it sees this file's limits before
        // any Modify changes AllTools.
        var environment = ConfigFile("""{"toolsConfiguration":{"enableAllToolsByDefault":false,"enabledTools":["AcPropertyBagTool"]}}""");

        // Each MCPCONFIG is followed by its prompt answers, and "maybe" is rejected. Write saves
        // to the file the variable names, Reset clears the settings, and Load reads that file
        // back. The last MCPCONFIG is answered with an empty line.
        var (_, output) = HostProcess.Run(
            HostProcess.McpExecute(1, "tools/list")
            + "MCPCONFIG\nModify\nAllTools\ntrue\nMCPCONFIG\nModify\nExperimental\ntrue\n"
            + "MCPCONFIG\nModify\nHttpServer\nmaybe\nMCPCONFIG\nModify\nCompression\nfalse\n"
            + "MCPCONFIG\nWrite\nMCPCONFIG\nReset\nMCPCONFIG\nLoad\nMCPCONFIG\n\n",
            environment);

        Assert.Contains("\"name\":\"discoverAutoCADTypes\"", output);
        Assert.DoesNotContain("\"name\":\"manipulateDrawingCanvas\"", output);
        Assert.Contains("Invalid boolean value: maybe. Use true or false.", output);
        Assert.Contains($"Configuration saved successfully to: {environment["ACMCP_TOOLS_CONFIG_FILE"]}", output);
        Assert.Contains("Configuration reset to defaults.", output);
        Assert.Contains("Configuration imported successfully from:", output);
        Assert.Contains("Server Status: Stopped", output);
        // The configuration can be printed more than once, so only the last printout is checked:
        // the state after Load.
        var shown = output.Substring(output.LastIndexOf("=== Complete Configuration (JSON) ===", StringComparison.Ordinal));
        // These are the values set by Modify; HttpServer stays false because "maybe" was refused.
        // They are present after Reset because Load read back the file that Write saved.
        foreach (var setting in new[] { "\"enableAllToolsByDefault\": true", "\"enableExperimentalFeatures\": true", "\"enableHttpServer\": false", "\"enableArrayCompression\": false" })
            Assert.Contains(setting, shown);
    }

    [Fact]
    public async Task HttpServerServesAnMcpClientOnThisMachineAndStops()
    {
        var environment = ConfigFile("""{"toolsConfiguration":{"enableHttpServer":true}}""");
        using var host = HostProcess.StartSession(environment, HostProcess.Drawing("selection.json"));
        // The port is not fixed, so the URL is read from the startup line.
        string url = host.WaitFor(@"started on (http://localhost:\d+/mcp)").Groups[1].Value;

        using var http = new HttpClient();
        string? session = null;
        // The Mcp-Session-Id from the first response is kept and sent with every later request.
        // The Accept header lists both JSON and event-stream, as the MCP streamable HTTP transport
        // requires.
        async Task<string> Post(string json)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.Add("Accept", "application/json, text/event-stream");
            if (session != null) request.Headers.Add("Mcp-Session-Id", session);
            var response = await http.SendAsync(request);
            session ??= response.Headers.GetValues("Mcp-Session-Id").First();
            return await response.Content.ReadAsStringAsync();
        }

        async Task<string> InitializeAndListTools()
        {
            // Clearing the session makes the next initialize start a new one, which is needed
            // after a restart because the new server does not know the old session.
            session = null;
            Assert.Contains("autodesk-autocad-mcp-server", await Post("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}"""));
            await Post("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
            return await Post("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");
        }

        Assert.Contains("\"name\":\"manipulateDrawingCanvas\"", await InitializeAndListTools());
        Assert.Contains("Current selection is empty.", await Post("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"manipulateDrawingCanvas","arguments":{"operationsJson":"[{\"operation\":\"getSelection\"}]"}}}"""));

        // WaitFor blocks until the stop line appears, so the status and "already running" lines
        // printed before it are already in Output.
        host.Type("MCPCONFIG\nShow\nMCPHTTPSTART\nMCPHTTPSTOP\n");
        host.WaitFor("AutoCAD MCP Server stopped");
        Assert.Contains($"Server Status: Running on {url}", host.Output);
        Assert.Contains($"AutoCAD MCP Server is already running on {url}", host.Output);
        // After MCPHTTPSTOP nothing listens on the port, so the request fails with
        // ConnectionRefused instead of getting an HTTP error.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => Post("""{"jsonrpc":"2.0","id":4,"method":"tools/list"}"""));
        Assert.Equal(System.Net.Sockets.SocketError.ConnectionRefused, (refused.InnerException as System.Net.Sockets.SocketException)?.SocketErrorCode);

        // A tool the loaded configuration disables is gone once the server restarts.
        File.WriteAllText(environment["ACMCP_TOOLS_CONFIG_FILE"], """{"toolsConfiguration":{"disabledTools":["AcCanvasTool"]}}""");
        host.Type("MCPCONFIG\nLoad\nMCPHTTPSTART\n");
        // The startup line is still in the output, so the pattern skips it and captures the URL
        // from the second start, which may use another port.
        url = host.WaitFor(@"(?s)started on http://localhost:\d+/mcp.*started on (http://localhost:\d+/mcp)").Groups[1].Value;
        var tools = await InitializeAndListTools();
        Assert.Contains("\"name\":\"discoverAutoCADTypes\"", tools);
        Assert.DoesNotContain("\"name\":\"manipulateDrawingCanvas\"", tools);
        host.End();
    }

    [Fact]
    public void FileSaveWritesTheFileNamedAtThePromptAndAnswersMissingFieldsAndCancel()
    {
        var target = Path.Combine(Path.GetTempPath(), $"acmcp-save-{Guid.NewGuid():N}.txt");

        // The first save's prompt is answered with the target path. The second save lacks
        // Filename. The third save's prompt gets an empty line, which cancels it.
        var (_, output) = HostProcess.Run(
            "@file_save {\"Filename\":\"a.txt\",\"Content\":\"hello\",\"MimeType\":\"text/plain\"}\n" + target + "\n"
            + "@file_save {\"Content\":\"x\"}\n"
            + "@file_save {\"Filename\":\"b.txt\",\"Content\":\"x\",\"MimeType\":\"text/plain\"}\n\n");

        Assert.Equal("hello", File.ReadAllText(target));
        Assert.Contains($"{{\"Success\":true,\"FilePath\":\"{target}\"}}", output);
        Assert.Contains("""{"Success":false,"Message":"Missing required fields: filename and content"}""", output);
        Assert.Contains("""{"Success":false,"Message":"Save operation cancelled by user."}""", output);
    }

    [Fact]
    public void ASelectionMadeByAToolIsSentToTheAssistantOnceAtTheNextIdle()
    {
        var (_, output) = HostProcess.Run(
            HostProcess.CallTool(1, "manipulateDrawingCanvas", """{"operationsJson":"[{\"operation\":\"select\",\"handles\":[\"A1\",\"A2\"]}]"}"""),
            null, HostProcess.Drawing("selection.json"));

        // Splitting the output into lines and counting productContext messages shows the selection
        // was sent exactly once. The earlier message reports no selection.
        var sent = output.Split('\n').Where(l => l.StartsWith("[SendMessageToAssistantUI] productContext")).ToArray();
        Assert.Equal(2, sent.Length);
        Assert.Contains("\"hasSelection\":false", sent[0]);
        // In selection.json, A1 and A2 are one circle and one line, and the summary counts them by
        // type.
        Assert.Contains("\"summary\":\"1 Circle, 1 Line\"", sent[1]);
        Assert.Contains("\"handles\":[\"A1\",\"A2\"]}}", sent[1]);
    }

    [Fact]
    public void ToolResultsCarryTheDrawingNameAndAreCompressedAndTimedAsConfigured()
    {
        var (_, output) = HostProcess.Run(
            HostProcess.CallTool(1, "manipulateDrawingCanvas", """{"operationsJson":"[{\"operation\":\"select\",\"handles\":[\"B1\",\"B2\",\"B3\"]}]"}"""),
            ConfigFile("""{"toolsConfiguration":{"enableDebugLogging":true,"jsonCompression":{"enableStringDeduplication":true}}}"""),
            HostProcess.Drawing("selection.json"));

        string text = output.Replace("\\u0022", "\"");
        Assert.Contains($"\"drawingName\":\"{HostProcess.Drawing("selection.json")}\"", text);
        // All three handles are rejected for the same reason. String deduplication stores that
        // text once at index 0 of __string_dictionary, and each occurrence becomes the reference
        // "#/0".
        Assert.Contains("\"excludeReasons\":[\"#/0\",\"#/0\",\"#/0\"]", text);
        Assert.Contains("\"__string_dictionary\":[\"Invalid or erased object\"]", text);
        Assert.Matches("\"__debug_info\":\\{\"execution_time_ms\":\\d+", text);
    }

    [Fact]
    public void QuitStopsTheHttpServerThenTheInProcessServer()
    {
        // With empty input the runner goes straight from startup to shutdown.
        var (exitCode, output) = HostProcess.Run("", ConfigFile("""{"toolsConfiguration":{"enableHttpServer":true,"enableDebugLogging":true}}"""));

        Assert.Equal(0, exitCode);
        // Every marker must be found, and their positions must rise. So the HTTP server stops
        // first, then the palette gets an empty MCPServer update, and only then does the
        // in-process server stop.
        int[] order = new[] { "Stopping AutoCAD MCP Server on port", "AutoCAD MCP Server stopped", "[UpdateMCPServer] {\"MCPServer\":{}}", "In-process MCP server stopped." }
            .Select(line => output.IndexOf(line, StringComparison.Ordinal)).ToArray();
        Assert.All(order, i => Assert.True(i >= 0, output));
        Assert.Equal(order.Order(), order);
    }
}
