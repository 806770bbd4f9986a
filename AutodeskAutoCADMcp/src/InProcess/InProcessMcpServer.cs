using ModelContextProtocol.Client;
using ModelContextProtocol.Server;
using System;
using System.Collections.Generic;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Mcp;
using Autodesk.AutoCAD.Mcp.Configuration;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Autodesk.AutoCAD.Mcp.Common.Util;

namespace Autodesk.AutoCAD.Mcp.InProcess
{
    /// <summary>
    /// In-process MCP server implementation using the official SDK
    /// </summary>
    public static class InProcessMcpServer
    {
        /// <summary>
        /// Guards _serverInstance; every read and write of that field in this class goes through
        /// this lock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null means stopped. Server and client are set and cleared together as one tuple, so
        /// GetClient and GetServer are both null or both non-null.
        /// </summary>
        private static (McpServer server, McpClient client)? _serverInstance;

        public const string ServerName = "autodesk-autocad-mcp-server";
        public const string ServerDisplayName = "AutoCAD MCP";

        /// <summary>
        /// Creates server implementation info for MCP protocol identification
        /// </summary>
        /// <returns>Configured Implementation instance with server metadata and capabilities</returns>
        internal static Implementation CreateServerInfo()
        {
            // Falls back to "1.0.0" only when the executing assembly carries no version.
            return new Implementation
            {
                Name = ServerName,
                Title = ServerDisplayName,
                Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
                WebsiteUrl = null,
            };
        }

        /// <summary>
        /// Check if the server is currently running
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                lock (_lock) { return _serverInstance != null; }
            }
        }

        /// <summary>
        /// Main entry point to start the in-process MCP server
        /// </summary>
        public static void StartServer()
        {
            try
            {
                // Blocks the calling thread until start completes; StartServerAsync awaits with
                // ConfigureAwait(false) so the continuation does not need this thread back.
                var started = StartServerAsync().GetAwaiter().GetResult();
                var result = started
                    ? "In-process MCP server started automatically."
                    : "In-process MCP server was already running.";
                // Both success and failure messages are shown only when debug logging is enabled;
                // otherwise starting is silent.
                var configuration = McpConfigurationManager.GetConfiguration();
                if (configuration.EnableDebugLogging)
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    doc?.Editor.WriteMessage($"\n{result}\n");
                }
            }
            catch (System.Exception ex)
            {
                var message = $"Warning: Failed to start in-process MCP server: {ex.Message}";
                var configuration = McpConfigurationManager.GetConfiguration();
                if (configuration.EnableDebugLogging)
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    doc?.Editor.WriteMessage($"\n{message}\n");
                }
            }
        }

        /// <summary>
        /// Starts the in-process MCP server asynchronously
        /// </summary>
        /// <remarks>
        /// Creates a Pipe-based transport and initializes both server and client components.
        /// The server is configured with appropriate transport and options, then started in a background task.
        /// The client is initialized and connected to the server for communication.
        /// 
        /// Uses ConfigureAwait(false) at I/O boundaries to prevent deadlock when called from AutoCAD command thread.
        /// Private _serverInstance field accessed within locks to ensure thread safety.
        /// </remarks>
        /// <returns>True if server started successfully, False if already running</returns>
        public static async Task<bool> StartServerAsync()
        {
            // Early exit if already running. The lock is released before creation, so two callers
            // racing here can both pass this check.
            lock (_lock) { if (_serverInstance != null) return false; }

            try
            {
                // Creation runs outside the lock because it awaits; a lock statement cannot
                // contain an await.
                var tuple = await CreateServerWithClientAsync().ConfigureAwait(false);
                var server = tuple.server;
                var client = tuple.client;

                // Published only after the client has connected, so IsRunning is true only once
                // requests can be sent.
                lock (_lock) { _serverInstance = (server, client); }
                // Tells the host which server is now available, as a single-entry list of name and
                // display name.
                NotifyMcpServersChanged([(ServerName, ServerDisplayName)]);
                return true;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Main entry point to stop the in-process MCP server
        /// </summary>
        public static void StopServer()
        {
            try
            {
                // When not running, nothing is called and nothing is logged.
                if (IsRunning)
                {
                    // StopServerAsync completes synchronously, so blocking on it here cannot wait
                    // on another thread.
                    var result = StopServerAsync().GetAwaiter().GetResult();
                    if (result)
                    {
                        var message = "In-process MCP server stopped.";
                        var configuration = McpConfigurationManager.GetConfiguration();
                        if (configuration.EnableDebugLogging)
                        {
                            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                            doc?.Editor.WriteMessage($"\n{message}\n");
                        }
                    }
                }
                // If server was not running, silently return without any message
            }
            catch (System.Exception ex)
            {
                var message = $"Warning: Error stopping in-process MCP server: {ex.Message}";
                var configuration = McpConfigurationManager.GetConfiguration();
                if (configuration.EnableDebugLogging)
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    doc?.Editor.WriteMessage($"\n{message}\n");
                }
            }
        }

        /// <summary>
        /// Stops the in-process MCP server asynchronously
        /// </summary>
        /// <remarks>
        /// Synchronous operation; Task return for API consistency with StartServerAsync.
        /// Thread-safe: all field access protected by _lock.
        /// </remarks>
        public static Task<bool> StopServerAsync()
        {
            // Clearing the field under the lock makes a second concurrent stop see null and return
            // false.
            lock (_lock)
            {
                if (_serverInstance == null) return Task.FromResult(false);
                // Only the reference is dropped; the server and client are not disposed here.
                _serverInstance = null;
            }

            try
            {
                // An empty list tells the host that no in-process server is available any more.
                NotifyMcpServersChanged([]);
                return Task.FromResult(true);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the MCP client for communication with the server
        /// </summary>
        /// <returns>The MCP client instance, or null if server is not running</returns>
        public static McpClient? GetClient()
        {
            lock (_lock)
            {
                return _serverInstance?.client;
            }
        }


        /// <summary>
        /// Gets the MCP server instance
        /// </summary>
        /// <returns>The MCP server instance, or null if server is not running</returns>
        public static McpServer? GetServer()
        {
            lock (_lock)
            {
                return _serverInstance?.server;
            }
        }

        /// <summary>
        /// Creates a standardized error response for MCP protocol failures
        /// </summary>
        /// <remarks>
        /// Maps processing exceptions to MCP error format with error code and detailed message.
        /// If request is null, uses ID "0" as fallback for error tracking.
        /// All MCP error responses include error code, human-readable message, and diagnostic data.
        /// </remarks>
        /// <returns>Properly formatted JsonRpcError response for client</returns>
        private static JsonRpcError CreateErrorResponse(JsonRpcMessage request, McpErrorCode errorCode, string message, object? data = null)
        {
            // Any message that is not a request, including null, gets id "0", so the caller cannot
            // match the error to a request.
            var requestId = request is JsonRpcRequest jsonRpcRequest ? jsonRpcRequest.Id : new RequestId("0");
            
            return new JsonRpcError
            {
                Id = requestId,
                Error = new JsonRpcErrorDetail
                {
                    Code = (int)errorCode,
                    Message = message,
                    Data = data
                }
            };
        }

        /// <summary>
        /// Handles ADPSDK message dispatch and returns result via out parameter
        /// </summary>
        /// <param name="message">The ADPSDK message type</param>
        /// <param name="input">The JSON input payload</param>
        /// <param name="result">Output parameter containing the result payload</param>
        /// <returns>True if message was handled, false otherwise</returns>
        public static bool HandleAdpSdkMessage(string message, string input, out string result)
        {
            // Handle mcpExecute messages
            if (message == "mcpExecute")
            {
                // Each branch always returns true from its handler except mcpExecute, which
                // returns false when no request targets this server.
                return HandleMcpExecuteMessage(input, out result);
            }

            // Handle mcpServers messages
            if (message == "mcpServers")
            {
                return HandleMcpServersMessage(input, out result);
            }

            // Handle file_save messages
            if (message == "file_save")
            {
                return HandleFileSaveMessage(input, out result);
            }

            // Not handled - no result set
            result = string.Empty;
            // False lets the host offer the message to other handlers.
            return false;
        }

        private static string GetMcpServersResponse((string ServerName, string ServerDisplayName)[] serverNames)
        {
            var serverInfoDict = new Dictionary<string, object>();
            foreach (var (serverName, serverDisplayName) in serverNames)
            {
                // Use the ServerDisplayName as the description
                serverInfoDict[serverName] = new { Description = serverDisplayName };
            }
            // Shape: {"MCPServer":{"autodesk-autocad-mcp-server":{"Description":"AutoCAD MCP"}}};
            // property names keep their PascalCase.
            return System.Text.Json.JsonSerializer.Serialize(new { MCPServer = serverInfoDict });
        }

        /// <summary>
        /// Notifies AutoCAD about MCP server configuration changes
        /// </summary>
        private static void NotifyMcpServersChanged((string ServerName, string ServerDisplayName)[] serverNames)
        {
            try
            {
                // Send MCP server configuration to AutoCAD
                string serverInfoJson = GetMcpServersResponse(serverNames);
                // Failures are swallowed so that a start or stop never fails because the host
                // could not be notified.
                HostService.UpdateMCPServer(serverInfoJson);
            }
            catch (System.Exception ex)
            {
            }
        }


        private static bool HandleMcpExecuteMessage(string input, out string result)
        {
            // Stays null until a matching request is found, so errors raised during parsing report
            // id "0".
            JsonRpcRequest? request = null;
            try
            {
                var mcpRequests = AdpSdkMessageConverter.ParseAdpSdkRequest(input);

                foreach (var (serverName, mcpRequest) in mcpRequests)
                {
                    // Only requests addressed to this server's name are handled; the first
                    // matching request wins and the rest are ignored.
                    if (serverName == ServerName)
                    {
                        // Notifications and other non-request messages for this server are
                        // skipped.
                        if (mcpRequest is JsonRpcRequest r)
                        {
                            request = r;

                            // Null when the server is not running; the call below then throws and
                            // is reported as an InternalError response.
                            var client = GetClient();
                                // Blocks the host thread until the in-process server answers.
                                var response = client
                                .SendRequestAsync(r)
                                .GetAwaiter()
                                .GetResult();

                            result = System.Text.Json.JsonSerializer.Serialize(
                                response
                                );
                            return true;
                        }
                    }
                }

                result = string.Empty;
                return false; // Let other handlers process this message
            }
            catch (System.Exception ex)
            {
                // Errors are still reported as handled (true) so the host receives a JSON-RPC
                // error instead of falling through.
                var errorResponse = CreateErrorResponse(request!, McpErrorCode.InternalError, "Error processing MCP request", ex.Message);
                result = System.Text.Json.JsonSerializer.Serialize(errorResponse);
                return true;
            }
        }

        private static bool HandleMcpServersMessage(string input, out string result)
        {
            // Always reports this server, whether or not it is running, and ignores the input.
            result = GetMcpServersResponse([(ServerName, ServerDisplayName)]);
            return true;
        }

        /// <summary>
        /// Handles file save messages using AutoCAD's native file save dialog
        /// </summary>
        /// <remarks>
        /// This method may be called off the AutoCAD UI thread, but AutoCAD UI operations
        /// like GetFileNameForSave() must run on the UI thread.
        ///
        /// Data flow:
        /// 1. Parse file_save request from JSON
        /// 2. Run the save dialog on the UI thread (directly, or marshaled with SynchronizationContext.Send())
        /// 3. Capture the save result
        /// 4. Return success/error response to caller
        /// </remarks>
        private static bool HandleFileSaveMessage(string input, out string result)
        {
            try
            {
                // Parse the request JSON (PascalCase as sent by MCP server)
                var serializerOptions = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                // Case-insensitive matching lets PascalCase and camelCase field names both bind.
                var request = System.Text.Json.JsonSerializer.Deserialize<FileSaveRequest>(input, serializerOptions);

                // An empty Content string is accepted; only a null Content is rejected, while
                // Filename must be non-empty.
                if (request == null || string.IsNullOrEmpty(request.Filename) || request.Content == null)
                {
                    var errorResponse = new { Success = false, Message = "Missing required fields: filename and content" };
                    result = System.Text.Json.JsonSerializer.Serialize(errorResponse);
                    return true;
                }

                // Call FileSaveHandler.SaveFile on the UI thread.
                // This message handler is synchronous and can run off the AutoCAD UI thread.
                // Use the captured UI SynchronizationContext, but do not wait for the dialog
                // from the same thread that is calling this handler synchronously.
                Autodesk.AutoCAD.Mcp.Http.FileSaveResult? saveResult = null;
                Exception? uiException = null;
                var uiContext = ToolHelper.UiContext;

                // Already on the UI thread: call directly, because Send() from this thread would
                // wait on itself.
                if (SynchronizationContext.Current == uiContext)
                {
                    saveResult = Autodesk.AutoCAD.Mcp.Http.FileSaveHandler.SaveFile(
                        request.Filename,
                        request.Content,
                        request.MimeType
                    );
                }
                else
                {
                    // Marshal to the captured AutoCAD UI thread and wait on this worker thread.
                    // Never call Send() when the current thread is already the AutoCAD UI thread.
                    uiContext.Send(_ =>
                    {
                        try
                        {
                            saveResult = Autodesk.AutoCAD.Mcp.Http.FileSaveHandler.SaveFile(
                                request.Filename,
                                request.Content,
                                request.MimeType
                            );
                        }
                        catch (Exception ex)
                        {
                            // Captured here and rethrown on the calling thread, so the outer catch
                            // turns it into an error response.
                            uiException = ex;
                        }
                    }, null);

                    if (uiException != null)
                    {
                        throw uiException;
                    }
                }

                // Non-null here: both branches either assign the result or throw.
                if (saveResult!.Success)
                {
                    var successResponse = new { Success = true, FilePath = saveResult.FilePath };
                    result = System.Text.Json.JsonSerializer.Serialize(successResponse);
                }
                else
                {
                    var errorResponse = new { Success = false, Message = saveResult.ErrorMessage };
                    result = System.Text.Json.JsonSerializer.Serialize(errorResponse);
                }

                return true;
            }
            catch (Exception ex)
            {
                var errorResponse = new { Success = false, Message = "Error processing file_save request: " + ex.Message };
                result = System.Text.Json.JsonSerializer.Serialize(errorResponse);
                // Every outcome returns true, because the message is always handled even when the
                // save fails.
                return true;
            }
        }

        /// <summary>
        /// Creates an MCP server instance with associated client using Pipe-based transport communication
        /// </summary>
        /// <remarks>
        /// Pipe infrastructure: creates unidirectional communication channels between server and client.
        /// Server tool registration: tools are registered through the configured service provider for client discovery and execution.
        /// All operations (Pipe setup, server/client creation) are asynchronous but synchronized before return.
        /// Encapsulates complexity of MCP infrastructure setup into a single async method used by StartServerAsync.
        /// </remarks>
        /// <returns>Tuple containing initialized McpServer and connected McpClient instances ready for communication</returns>
        private static async Task<(McpServer server, McpClient client)> CreateServerWithClientAsync()
        {
            // One pipe per direction: client writes requests and the server reads them, the server
            // writes responses and the client reads them.
            var requestPipe = new Pipe();
            var responsePipe = new Pipe();

            var transport = new StreamServerTransport(requestPipe.Reader.AsStream(), responsePipe.Writer.AsStream(), "InProcess");
            var serviceProvider = CreateConfiguredServiceProvider();

            var serverOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<McpServerOptions>>();
            // No logger factory is supplied; tools come from the service provider.
            var server = McpServer.Create(transport, serverOptions.Value, null, serviceProvider);
         
            // Run loop is started without awaiting; it must be running before the client connects
            // because CreateAsync performs the initialize handshake.
            _ = server.RunAsync();

            // The client transport uses the opposite ends of the same two pipes that the server
            // transport uses.
            var client = await McpClient.CreateAsync(
                new StreamClientTransport(requestPipe.Writer.AsStream(), responsePipe.Reader.AsStream()))
                .ConfigureAwait(false);

            return (server, client);
        }

        /// <summary>
        /// Creates and configures the service provider with MCP server options
        /// </summary>
        private static ServiceProvider CreateConfiguredServiceProvider()
        {
            // Builds a private container for each start, so every in-process server gets its own
            // tool registrations.
            var services = new ServiceCollection();
            
            services
                .AddMcpServer(options => {
                    options.ServerInfo = CreateServerInfo();
                })
                .WithSelectiveTools()  // Enable selective tool registration based on configuration
                .WithListToolsFiltering()  // Add configuration-based tool filtering
                .WithCallToolFiltering();  // Add configuration-based tool filtering

            return services.BuildServiceProvider();
        }

    }

    /// <summary>
    /// Represents a file save request from the HOST server
    /// </summary>
    internal class FileSaveRequest
    {
        /// <summary>
        /// Gets or sets the filename for the file being saved
        /// </summary>
        public string? Filename { get; set; }

        /// <summary>
        /// Gets or sets the file content
        /// </summary>
        public string? Content { get; set; }

        /// <summary>
        /// Gets or sets the MIME type of the file
        /// </summary>
        public string? MimeType { get; set; }
    }
}
