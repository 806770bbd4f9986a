using System.Diagnostics;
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
        using var session = StartSession(environment, args);
        session.Type(input);
        if (awaited != null)
            session.WaitFor(System.Text.RegularExpressions.Regex.Escape(awaited));
        string output = session.End();
        return (session.ExitCode, output);
    }

    private static Process Start(IDictionary<string, string>? environment, string[] args)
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
        return Process.Start(start)!;
    }

    /// <summary>Starts the host runner for a test that types lines while it watches the output (e.g. to reach an HTTP server the runner starts).</summary>
    public static Session StartSession(IDictionary<string, string>? environment = null, params string[] args) => new(Start(environment, args));

    public sealed class Session : IDisposable
    {
        private readonly Process _process;
        private readonly System.Text.StringBuilder _output = new();

        internal Session(Process process)
        {
            _process = process;
            process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public int ExitCode => _process.ExitCode;

        public void Type(string lines)
        {
            _process.StandardInput.Write(lines);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits until the output matches the pattern and returns the match.</summary>
        public System.Text.RegularExpressions.Match WaitFor(string pattern)
        {
            for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(50))
            {
                var match = System.Text.RegularExpressions.Regex.Match(Output, pattern);
                if (match.Success) return match;
            }
            throw new Xunit.Sdk.XunitException($"no \"{pattern}\" in the output:\n{Output}");
        }

        /// <summary>Ends the input (the host quits) and returns all output.</summary>
        public string End()
        {
            _process.StandardInput.Close();
            Assert.True(_process.WaitForExit(120_000), "the host runner did not exit");
            _process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>An assistant line that sends one JSON-RPC request to the in-process MCP server.</summary>
    public static string McpExecute(int id, string method, string? paramsJson = null) =>
        "@mcpExecute {\"mcpServers\":{\"autodesk-autocad-mcp-server\":{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"" + method + "\""
        + (paramsJson != null ? ",\"params\":" + paramsJson : "") + "}}}\n";

    /// <summary>An assistant line that calls one tool with the given arguments (JSON).</summary>
    public static string CallTool(int id, string tool, string argumentsJson) =>
        McpExecute(id, "tools/call", "{\"name\":\"" + tool + "\",\"arguments\":" + argumentsJson + "}");
}
