// The host runner's side of the native stand-ins (stubs/Native) for the CAD host's libraries:
// AcExperience.arx, behind the host's assistant palette, and userdata.dll, which reports the
// product. The plug-in's HostService P/Invokes them; the runner loads the same files by path and
// uses their Stub* exports to set the product, receive what the plug-in sends to the palette and
// call the callbacks the plug-in registered.
using System.Runtime.InteropServices;

namespace HostRunner;

public static class NativeHost
{
    public const string ExperienceLibrary = "AcExperience.arx";
    public const string UserDataLibrary = "userdata.dll";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int UpdateHandler([MarshalAs(UnmanagedType.BStr)] string mcpServers);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate bool SendHandler(
        [MarshalAs(UnmanagedType.BStr)] string message,
        [MarshalAs(UnmanagedType.BStr)] string args,
        [MarshalAs(UnmanagedType.BStr)] out string? outResult);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetHostHandlersFn(UpdateHandler? update, SendHandler? send);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InvokeAssistantFn(
        [MarshalAs(UnmanagedType.BStr)] string message,
        [MarshalAs(UnmanagedType.BStr)] string args,
        [MarshalAs(UnmanagedType.BStr)] out string? outResult);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int LaunchPaletteFn([MarshalAs(UnmanagedType.BStr)] string json);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetProductFn([MarshalAs(UnmanagedType.LPWStr)] string? product);

    private static readonly object Gate = new();
    private static string? _folder;
    private static SetHostHandlersFn? _setHostHandlers;
    private static InvokeAssistantFn? _invokeAssistant;
    private static LaunchPaletteFn? _launchPalette;
    private static SetProductFn? _setProduct;
    // Native code holds only function pointers to these; the fields keep the delegates alive.
    private static UpdateHandler? _update;
    private static SendHandler? _send;

    /// <summary>
    /// Loads both libraries from <paramref name="folder"/>. Pass the plug-in's folder: the
    /// plug-in's DllImports load the files from there, and the same file is loaded only once, so
    /// both sides share its state. Loading the same folder again does nothing.
    /// </summary>
    public static void Load(string folder)
    {
        folder = Path.GetFullPath(folder);
        lock (Gate)
        {
            if (_folder == folder) return;
            var exp = NativeLibrary.Load(Path.Combine(folder, ExperienceLibrary));
            var user = NativeLibrary.Load(Path.Combine(folder, UserDataLibrary));
            _setHostHandlers = Export<SetHostHandlersFn>(exp, "StubSetHostHandlers");
            _invokeAssistant = Export<InvokeAssistantFn>(exp, "StubInvokeAssistant");
            _launchPalette = Export<LaunchPaletteFn>(exp, "StubLaunchPalette");
            _setProduct = Export<SetProductFn>(user, "StubSetCurrentProduct");
            _folder = folder;
        }
    }

    private static T Export<T>(IntPtr lib, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));

    private static T Loaded<T>(T? fn) where T : Delegate =>
        fn ?? throw new InvalidOperationException("NativeHost.Load has not been called.");

    /// <summary>Sets the product code the host reports (what HostService.GetCurrentProduct returns); null reports none.</summary>
    public static void SetProduct(string? product) => Loaded(_setProduct)(product);

    /// <summary>
    /// Registers the runner's handlers for what the plug-in sends to the assistant palette:
    /// UpdateMCPServer(json) returns the handler's int; SendMessageToAssistantUI(message, args)
    /// returns true and the handler's string as its out value.
    /// </summary>
    public static void RegisterHostHandlers(Func<string, int> updateMcpServer, Func<string, string, string> sendMessageToAssistantUi)
    {
        lock (Gate)
        {
            var set = Loaded(_setHostHandlers);
            var update = new UpdateHandler(json => updateMcpServer(json));
            var send = new SendHandler((string message, string args, out string? result) =>
            {
                result = sendMessageToAssistantUi(message, args);
                return true;
            });
            set(update, send);
            _update = update;
            _send = send;
        }
    }

    /// <summary>
    /// Hands message and args to the plug-in's assistant callback, as the palette does, and returns
    /// its out string ("" when it gave none), or null when the plug-in registered no callback.
    /// Call it off the UI thread: the plug-in's tools post to the UI thread and wait.
    /// </summary>
    public static string? InvokeAssistant(string message, string args)
    {
        int rc = Loaded(_invokeAssistant)(message, args, out var result);
        return rc == 0 ? null : result ?? "";
    }

    /// <summary>Calls the plug-in's palette-launch callback; false when none is registered.</summary>
    public static bool LaunchPalette(string json) => Loaded(_launchPalette)(json) != 0;
}
