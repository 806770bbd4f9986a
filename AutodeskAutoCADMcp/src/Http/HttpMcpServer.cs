using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Mcp.InProcess;
using Autodesk.AutoCAD.Mcp.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Autodesk.AutoCAD.Mcp.Http
{
    /// <summary>
    /// HTTP MCP Server that runs on HTTP transport for AutoCAD MCP protocol
    /// </summary>
    public static class HttpMcpServer
    {
        /// <summary>
        /// _isRunning and _currentPort are read and written under _lock; _app and _runTask are not.
        /// </summary>
        private static bool _isRunning = false;
        private static int _currentPort = 0;
        private static readonly object _lock = new object();
        /// <summary>
        /// Ports 5001 to 5050, both ends included, are tried in order.
        /// </summary>
        private const int DefaultStartPort = 5001;
        private const int DefaultEndPort = 5050;

        private static global::Microsoft.AspNetCore.Builder.WebApplication _app;
        private static Task _runTask;

        /// <summary>
        /// Check if the MCP server is currently running
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                lock (_lock) { return _isRunning; }
            }
        }

        /// <summary>
        /// Get the current port number that the server is running on
        /// </summary>
        /// <returns>The port number where server is running, or 0 if not running</returns>
        public static int CurrentPort
        {
            get
            {
                lock (_lock) { return _currentPort; }
            }
        }

        /// <summary>
        /// Start up an HTTP MCP server and configure related settings
        /// </summary>
        public static bool StartServer()
        {
            lock (_lock)
            {
                // The check and the later set to running are separate lock scopes, so concurrent
                // starts can both proceed.
                if (_isRunning)
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nAutoCAD MCP Server is already running on http://localhost:{_currentPort}/mcp\n");
                    return false;
                }
            }

            try
            {

                // Find available port
                int port = FindAvailablePort(DefaultStartPort, DefaultEndPort);
                if (port == -1)
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                        $"\nError: No available ports found in range {DefaultStartPort}-{DefaultEndPort}.\n" +
                        "Please check if other MCP servers are running or try again later.\n");
                    return false;
                }

                var builder = WebApplication.CreateBuilder();

                builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(options =>
                {
                    // Shortens host shutdown so that StopServer does not block the application
                    // long.
                    options.ShutdownTimeout = TimeSpan.FromSeconds(1); 
                });

                var whitelist = new[]{
                    "https://portal-dev.example",
                    "https://portal-stg.example",
                    "https://portal-prd.example"
                    };

                // Only the listed origins can make browser cross-origin calls; clients outside a
                // browser are not affected by CORS.
                builder.Services.AddCors(options =>
                {
                    options.AddDefaultPolicy(policy =>
                    {
                        foreach (var origin in whitelist)
                        {
                            policy
                                .WithOrigins(origin)
                                .AllowAnyHeader()
                                .AllowAnyMethod();
                        }
                    });
                });

                builder.Services
                .AddMcpServer(options => { options.ServerInfo = InProcessMcpServer.CreateServerInfo(); })
                .WithHttpTransport()
                .WithSelectiveTools()
                .WithListToolsFiltering()
                .WithCallToolFiltering();

                _app = builder.Build();
                _app.UseCors();
                // Path base and empty map pattern together serve the MCP endpoint at /mcp.
                _app.UsePathBase("/mcp");
                _app.MapMcp("");

                var url = $"http://localhost:{port}";

                // Not awaited; the server keeps running in the background until StopServer. The
                // url binds to localhost only.
                _runTask = _app.RunAsync(url);

                lock (_lock)
                {
                    _currentPort = port;
                    _isRunning = true;
                }
                var config = McpConfigurationManager.GetConfiguration();
                var enabledToolsList = string.Join(", ", config.EnabledTools);
                var startupMessage = config.EnableAllToolsByDefault
                    ? $"\nAutoCAD MCP Server started on http://localhost:{port}/mcp (All tools enabled by default)\n"
                    : $"\nAutoCAD MCP Server started on http://localhost:{port}/mcp\nEnabled tools: {enabledToolsList}\n";

                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(startupMessage);

                return true;
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    _isRunning = false;
                    _currentPort = 0;
                }
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nError starting MCP Server: {ex.Message}\n");
                return false;
            }
        }

        /// <summary>
        /// Stops the HTTP MCP server and cleans up all associated resources
        /// </summary>
        /// <remarks>
        /// Synchronously waits for the server run task and Dispose() to complete (up to 5 seconds per operation).
        /// This ensures proper resource cleanup.
        /// </remarks>
        /// <returns>True if stopped successfully, False if not running</returns>
        public static bool StopServer()
        {
            lock (_lock)
            {
                if (!_isRunning)
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nAutoCAD MCP Server is not running.\n");
                    return false;
                }
            }

            try
            {
                // Read outside the lock; only used for the message.
                int port = _currentPort;
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nStopping AutoCAD MCP Server on port {port}, please wait...\n");

                // Not awaited; the wait on _runTask below is what waits for shutdown.
                _app?.StopAsync();
                if (_runTask != null && !_runTask.IsCompleted)
                {
                    // Wait up to 5 seconds for the server to stop gracefully
                    _runTask.Wait(System.TimeSpan.FromSeconds(5));
                }
                // Each wait is capped at 5 seconds, so a stop can block for up to about 10
                // seconds.
                _app?.DisposeAsync().AsTask().Wait(System.TimeSpan.FromSeconds(5));
                
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nAutoCAD MCP Server stopped\n");
                return true;
            }
            catch (Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nError stopping MCP Server: {ex.Message}\n");
                return false;
            }
            finally
            {
                // Runs even on error, so state always resets to stopped and a later start is
                // possible.
                _isRunning = false;
                _currentPort = 0;
                _app = null;
                _runTask = null;
            }
        }

        /// <summary>
        /// Force cleanup when plugin unloads
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                // StopServer already catches its own errors; this guard keeps plugin unload from
                // ever throwing.
                StopServer();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds an available port within the specified range by checking actual network connections
        /// </summary>
        /// <param name="startPort">The starting port to check</param>
        /// <param name="endPort">The ending port to check (inclusive)</param>
        /// <returns>An available port number, or -1 if none found</returns>
        private static int FindAvailablePort(int startPort, int endPort)
        {
            try
            {
                var usedPorts = new System.Collections.Generic.HashSet<int>();

                // Get all active TCP listeners
                var tcpListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                foreach (var listener in tcpListeners)
                {
                    usedPorts.Add(listener.Port);
                }

                // Get active TCP connections (listening, established, syn-sent, syn-received)
                var tcpConnections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
                foreach (var connection in tcpConnections)
                {
                    // Closing states such as TimeWait are not counted as used; the bind test below
                    // still catches ports that are actually taken.
                    if (connection.State == TcpState.Listen || connection.State == TcpState.Established ||
                        connection.State == TcpState.SynSent || connection.State == TcpState.SynReceived)
                    {
                        usedPorts.Add(connection.LocalEndPoint.Port);
                    }
                }

                // Find first available port in the range
                for (int port = startPort; port <= endPort; port++)
                {
                    // Both checks are needed: the table may miss listeners, and the bind test
                    // covers loopback only. The port can still be taken before the server binds.
                    if (!usedPorts.Contains(port) && IsPortAvailable(port))
                    {
                        return port;
                    }
                }

                return -1; // No available port found in range
            }
            catch (Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nError getting port info: {ex.Message}\n");

                // Fallback to simple port checking if the network API fails
                for (int port = startPort; port <= endPort; port++)
                {
                    // Without the connection table, availability relies on the loopback bind test
                    // alone.
                    if (IsPortAvailable(port))
                    {
                        return port;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Checks if a port is available by trying to bind to it
        /// </summary>
        /// <param name="port">Port number to check</param>
        /// <returns>True if port is available, False otherwise</returns>
        private static bool IsPortAvailable(int port)
        {
            try
            {
                // Bind succeeding on loopback means the port is free now; it is released straight
                // away.
                using (var tcpListener = new TcpListener(IPAddress.Loopback, port))
                {
                    tcpListener.Start();
                    tcpListener.Stop();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Commands to control the HTTP MCP server
    /// </summary>
    public class HttpServerCommands
    {
        /// <summary>
        /// Session flag runs the command in the application context rather than a single document.
        /// </summary>
        [global::Autodesk.AutoCAD.Runtime.CommandMethod("mcphttpstart", global::Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        [DebugOrConfigFileCondition]
        public void StartHttpServer()
        {
            HttpMcpServer.StartServer();
        }

        [global::Autodesk.AutoCAD.Runtime.CommandMethod("mcphttpstop", global::Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        [DebugOrConfigFileCondition]
        public void StopHttpServer()
        {
            HttpMcpServer.StopServer();
        }
    }
}
