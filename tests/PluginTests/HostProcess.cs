using System.Diagnostics;
using System.Text;
using Xunit;

namespace PluginTests;

/// <summary>Starts the host runner as the README does, types the input lines, and returns what it printed.</summary>
internal static class HostProcess
{
    public static string Drawing(string name) => Path.Combine(AppContext.BaseDirectory, "Drawings", name);

    public static (int exitCode, string output) Run(string input, IDictionary<string, string>? environment = null, params string[] args) =>
        RunUntil(input, null, environment, args);

    /// <summary>As Run, but the input stays open (the host keeps running) until the output shows <paramref name="awaited"/>, for work the plug-in does in the background.</summary>
    public static (int exitCode, string output) RunUntil(string input, string? awaited, IDictionary<string, string>? environment, params string[] args)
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
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            start.Environment[key] = value;
        using var process = Process.Start(start)!;
        var stdout = new StringBuilder();
        var reading = Task.Run(() =>
        {
            var buffer = new char[4096];
            for (int n; (n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0;)
                lock (stdout) stdout.Append(buffer, 0, n);
        });
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Flush();
        var waited = Stopwatch.StartNew();
        while (awaited != null && waited.Elapsed < TimeSpan.FromSeconds(60) && !process.HasExited)
        {
            lock (stdout)
                if (stdout.ToString().Contains(awaited)) break;
            Thread.Sleep(100);
        }
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "the host runner did not exit");
        reading.Wait();
        return (process.ExitCode, stdout + stderr.Result);
    }

    /// <summary>An assistant line that sends one JSON-RPC request to the in-process MCP server.</summary>
    public static string McpExecute(int id, string method, string? paramsJson = null) =>
        "@mcpExecute {\"mcpServers\":{\"autodesk-autocad-mcp-server\":{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"" + method + "\""
        + (paramsJson != null ? ",\"params\":" + paramsJson : "") + "}}}\n";

    /// <summary>An assistant line that calls one tool with the given arguments (JSON).</summary>
    public static string CallTool(int id, string tool, string argumentsJson) =>
        McpExecute(id, "tools/call", "{\"name\":\"" + tool + "\",\"arguments\":" + argumentsJson + "}");
}
