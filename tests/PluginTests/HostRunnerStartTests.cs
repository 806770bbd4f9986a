using System.Diagnostics;
using Xunit;

namespace PluginTests;

/// <summary>The plug-in started by the host runner as the README starts it, driven by typed lines.</summary>
public class HostRunnerStartTests
{
    private static string Drawing(string name) => Path.Combine(AppContext.BaseDirectory, "Drawings", name);

    internal static (int exitCode, string output) RunHost(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HostRunner.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "the host runner did not exit");
        return (process.ExitCode, stdout.Result + stderr.Result);
    }

    [Fact]
    public void PluginStartsServesTheAssistantAndStopsAtEndOfInput()
    {
        string toolsList = """@mcpExecute {"mcpServers":{"autodesk-autocad-mcp-server":{"jsonrpc":"2.0","id":1,"method":"tools/list"}}}""";
        var (exitCode, output) = RunHost($"MCPCONFIG\n\n@mcpServers {{}}\n{toolsList}\n@mcpExecute {{\"mcpServers\": broken\n", Drawing("site.json"));

        Assert.Equal(0, exitCode);
        Assert.Contains("Regular Tools Available: AcCanvasTool, AcPropertyBagTool", output);
        Assert.Contains("""{"MCPServer":{"autodesk-autocad-mcp-server":""", output);
        foreach (var tool in new[] { "discoverAutoCADTypes", "queryAutoCADObjects", "aggregateAutoCADObjects", "checkAutoCADObjects", "manipulateDrawingCanvas" })
            Assert.Contains($"\"name\":\"{tool}\"", output);
        Assert.Contains("""{"error":{"code":-32603""", output);
        // Stopping on QuitWillStart unregisters the servers from the assistant.
        Assert.EndsWith("""[UpdateMCPServer] {"MCPServer":{}}""", output.TrimEnd());
    }
}
