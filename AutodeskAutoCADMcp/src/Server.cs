using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Mcp.Common.AutoUpdate;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag;
using Autodesk.AutoCAD.Mcp.Common.Util;
using Autodesk.AutoCAD.Mcp.Configuration;
using Autodesk.AutoCAD.Mcp.Http;
using Autodesk.AutoCAD.Mcp.InProcess;
using Autodesk.AutoCAD.Mcp.SelectionContext;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Mcp
{
    /// <summary>
    /// Loaded by the host as an extension application; startup happens in Initialize and shutdown
    /// is tied to QuitWillStart rather than Terminate.
    /// </summary>
    public class Server : IExtensionApplication
    {
        // GCHandle must stay alive as long as the native side may invoke the callback
        static GCHandle _callbackHandle;

        static GCHandle _paletteLaunchCallbackHandle;


        public void Initialize()
        {
            Start();

            // Initialize runs on the UI thread, so the captured context later lets background work
            // marshal back to it; without one, UI posting is impossible and startup fails loudly.
            ToolHelper.UiContext = SynchronizationContext.Current
                ?? throw new InvalidOperationException("No synchronization context available.");

            //cut down on shutdown delays during testing
            Autodesk.AutoCAD.ApplicationServices.Core.Application.QuitWillStart += (_, _) => Stop();
        }

        /// <summary>
        /// Intentionally empty; teardown runs from the QuitWillStart handler.
        /// </summary>
        public void Terminate()
        {
        }

        private static void LoadAssemblyForProduct(string productCode, string toolAssemblyName)
        {
            try
            {
                string? currentProduct = HostService.GetCurrentProduct();
                // Product-specific tools load only when the host reports this exact product code,
                // compared case-insensitively; a null or empty product loads nothing.
                if (string.IsNullOrEmpty(currentProduct) || !currentProduct.Equals(productCode, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Skips loading if an assembly with the same simple name is already in the
                // process, so a reload does not load a second copy.
                Assembly? alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name?.Equals(toolAssemblyName, StringComparison.OrdinalIgnoreCase) == true);
                if (alreadyLoaded != null)
                {
                    return;
                }

                // Looks for the tool assembly beside this plug-in's own DLL.
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                string assemblyPath = Path.Combine(assemblyDir, toolAssemblyName + ".dll");
                if (File.Exists(assemblyPath))
                {
                    Assembly.LoadFrom(assemblyPath);
                }
            }
            catch (System.Exception)
            {
                // Best-effort: product-specific tool assembly may be absent or incompatible
            }
        }

        // Callback method invoked by native C++ code when AI Assistant sends a message
        private bool AssistantCallbackHandler(string message, string args, out string outResult)
        {
            return InProcessMcpServer.HandleAdpSdkMessage(message, args, out outResult);
        }

        public void Start()
        {
            // Product tools are loaded before any server starts so their tools are present when
            // the servers begin serving.
            LoadAssemblyForProduct("C3D", "aeccmcp");
            //Start the propertybag d2 service
            PropertyBagService.Startup();

            // Only start HTTP server when enabled
            if (McpConfigurationManager.GetConfiguration().EnableHttpServer)
            {
                HttpMcpServer.StartServer();
            }

            {
                // Setup callback for the AI Assistant
                HostService.AssistantCallbackDelegate callbackDelegate = AssistantCallbackHandler;
                // The handle keeps the delegate reachable; without it the GC could collect the
                // delegate while native code still holds a pointer to it, and the next callback
                // would jump into freed memory.
                _callbackHandle = GCHandle.Alloc(callbackDelegate);
                HostService.RegisterAssistantCallback(callbackDelegate);
            }

            // Start in-process MCP server immediately
            InProcessMcpServer.StartServer();

            // Register palette launch callback
            try
            {
                HostService.PaletteLaunchCallbackDelegate paletteCallbackDelegate = OnPaletteLaunched;
                _paletteLaunchCallbackHandle = GCHandle.Alloc(paletteCallbackDelegate);
                HostService.RegisterPaletteLaunchCallback(paletteCallbackDelegate);
            }
            catch (System.Exception)
            {
                // Alloc may have succeeded before registration threw, so the handle is freed to
                // avoid pinning a delegate that native code never received.
                if (_paletteLaunchCallbackHandle.IsAllocated)
                {
                    _paletteLaunchCallbackHandle.Free();
                }
            }

            // Initialize selection context notification service
            SelectionContextNotifier.Start();

            // In case this not cleared from a previous reload, e.g. the generic host is started from another AutoCAD process.
            SideDatabaseCache.ClearCache();

            // D2 WayPoint.AcMCPServer.Launch
            try
            {
                // Any failure reading the version or the registry policy is swallowed so startup
                // still completes.
                AdpTelemetry.LogData("WayPoint.AcMCPServer.Launch", new Dictionary<string, string>
                {
                    { "AcMCPServer.CurrentVersion", new AssemblyVersionProvider().GetCurrentVersion().ToString() },
                    { "AcMCPServer.AutoUpdatePolicy", new WindowsRegistryService().GetAutoUpdatePolicy().ToString() },
                });
            }
            catch (System.Exception)
            {
                // Telemetry during startup should be resilient to any failure
            }
        }

        /// <summary>
        /// Event handler invoked from C++/CLI via delegate when a palette launches.
        /// Runs the auto-update check in the background.
        /// </summary>
        private static void OnPaletteLaunched(string jsonPayload)
        {
            using JsonDocument doc = JsonDocument.Parse(jsonPayload);
            JsonElement root = doc.RootElement;
            // The native side sends the window handle as a 64-bit integer; a missing "hwnd",
            // "locale" or "theme" property throws here, outside any catch, so the exception
            // reaches the native caller.
            IntPtr paletteHwnd = new(root.GetProperty("hwnd").GetInt64());
            string locale = root.GetProperty("locale").GetString() ?? string.Empty;
            string theme = root.GetProperty("theme").GetString() ?? string.Empty;

            // Fire and forget
            _ = Task.Run(() => RunAutoUpdateAsync(paletteHwnd, locale, theme));
        }

        private static async Task RunAutoUpdateAsync(IntPtr paletteHwnd, string locale, string theme)
        {
            try
            {
                AutoUpdateService service = AutoUpdateServiceFactory.Create();

                AutoUpdateResult result = await service.CheckAndUpdateAsync(locale);
                // A banner is shown only when every field needed to display it and to verify the
                // download is present.
                if (result.UpdateAvailable
                    && result.Banner != null
                    && result.AvailableVersion != null
                    && result.DownloadUrl != null
                    && result.Sha256 != null)
                {
                    // Copied into locals after the null checks so the posted lambda captures
                    // non-null values and does not read the result object later.
                    BannerContent banner = result.Banner;
                    string version = result.AvailableVersion;
                    string downloadUrl = result.DownloadUrl;
                    string sha256 = result.Sha256;

                    // Waits five seconds before the banner is shown so it does not race with the
                    // palette still loading.
                    await Task.Delay(TimeSpan.FromSeconds(5));  // Wait 5 seconds to avoid racing with palette loading

                    // The banner and its telemetry must run on the UI thread, so the work is
                    // posted to the context captured in Initialize rather than run on this
                    // thread-pool thread.
                    ToolHelper.UiContext.Post(_ =>
                    {
                        AdpTelemetry.LogData("WayPoint.AcMCPAutoUpdate.BannerShown", new Dictionary<string, string> { { "AcMCPAutoUpdate.NewVersion", version }, { "AcMCPAutoUpdate.Policy", "Auto" } });
                        AutoUpdateBannerService.Instance.ShowBanner(
                            paletteHwnd,
                            theme,
                            description: banner.Description,
                            linkText: banner.MoreInfoLink?.Text ?? "Learn more",
                            linkUrl: banner.MoreInfoLink?.Href,
                            onAcknowledge: () =>
                                service.AcknowledgeAndInstallAsync(downloadUrl, version, sha256));
                    }, null);
                }
            }
            catch (System.Exception) { /* Best-effort — never crash AutoCAD */ }
        }

        /// <summary>
        /// Order matters: notifications and side-database locks are released first, then the
        /// servers stop, and native callbacks are unregistered last.
        /// </summary>
        public void Stop()
        {
            // Notify MCP clients of any pending session invalidations before shutting down
            SelectionContextNotifier.Stop();

            //in case we have not unlocked any sidedatabases externally through commands after user modifications, we clear the locks here to release any locked drawing files
            SideDatabaseCache.ClearCache();

            // Marks shutdown before the servers stop so tool calls arriving during teardown can
            // see it.
            ToolHelper.SetShuttingDown();
            if (HttpMcpServer.IsRunning)
            {
                HttpMcpServer.StopServer();
            }
            InProcessMcpServer.StopServer();

            // Release cached configuration to allow hot-reloading on next mcpinvoke
            McpConfigurationManager.ReloadConfiguration();

            // Free the callback handle so the GC can collect the delegate
            if (_callbackHandle.IsAllocated)
            {
                // Unregister callback before freeing
                HostService.RegisterAssistantCallback(null);
                _callbackHandle.Free();
            }
            // Unregisters before freeing so native code never calls a delegate the GC may already
            // have collected.
            if (_paletteLaunchCallbackHandle.IsAllocated)
            {
                HostService.RegisterPaletteLaunchCallback(null);
                _paletteLaunchCallbackHandle.Free();
            }
        }
    }
}
