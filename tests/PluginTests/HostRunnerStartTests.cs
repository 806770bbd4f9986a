using Xunit;

namespace PluginTests;

/// <summary>The plug-in started by the host runner as the README starts it, driven by typed lines.</summary>
public class HostRunnerStartTests
{
    [Fact]
    public void PluginStartsServesTheAssistantAndStopsAtEndOfInput()
    {
        var (exitCode, output) = HostProcess.Run(
            "MCPCONFIG\n\n@mcpServers {}\n" + HostProcess.McpExecute(1, "tools/list") + "@mcpExecute {\"mcpServers\": broken\n",
            null, HostProcess.Drawing("site.json"));

        Assert.Equal(0, exitCode);
        Assert.Contains("Regular Tools Available: AcCanvasTool, AcPropertyBagTool", output);
        Assert.Contains("""{"MCPServer":{"autodesk-autocad-mcp-server":""", output);
        foreach (var tool in new[] { "discoverAutoCADTypes", "queryAutoCADObjects", "aggregateAutoCADObjects", "checkAutoCADObjects", "manipulateDrawingCanvas" })
            Assert.Contains($"\"name\":\"{tool}\"", output);
        Assert.Contains("""{"error":{"code":-32603""", output);
        // Stopping on QuitWillStart unregisters the servers from the assistant.
        Assert.EndsWith("""[UpdateMCPServer] {"MCPServer":{}}""", output.TrimEnd());
        Assert.DoesNotContain("still registered after quit", output);
    }
}
