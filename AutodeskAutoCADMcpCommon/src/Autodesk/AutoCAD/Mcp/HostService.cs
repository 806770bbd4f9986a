/*
 * Declares entry points in a native host library that let managed code register an assistant
 * callback and a palette-launch callback, push a server-list string, and send a message with
 * arguments to the assistant UI and receive a result string. All calls use cdecl, and the strings
 * cross as BSTRs. A wrapper reads the current product string into a 100-character buffer and
 * returns null on failure.
 */
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.Mcp;
public static class HostService
{
    /// <summary>
    /// The caller must keep the passed delegate referenced for as long as native code may invoke
    /// it, because the marshalled function pointer is only valid while the delegate is alive.
    /// </summary>
    [DllImport("AcExperience.arx", EntryPoint = "RegisterAssistantCallback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void RegisterAssistantCallback(AssistantCallbackDelegate callback);

    [DllImport("AcExperience.arx", EntryPoint = "RegisterPaletteLaunchCallback", CallingConvention = CallingConvention.Cdecl)]
    public static extern void RegisterPaletteLaunchCallback(PaletteLaunchCallbackDelegate callback);

    [DllImport("AcExperience.arx", EntryPoint = "UpdateMCPServer", CallingConvention = CallingConvention.Cdecl)]
    public static extern int UpdateMCPServer([MarshalAs(UnmanagedType.BStr)] string mcpServers);

    /// <summary>
    /// The out result arrives as a native BSTR, which the marshaller converts to a managed string
    /// and then frees.
    /// </summary>
    [DllImport("AcExperience.arx", EntryPoint = "SendMessageToAssistantUI", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SendMessageToAssistantUI(
        [MarshalAs(UnmanagedType.BStr)] string message,
        [MarshalAs(UnmanagedType.BStr)] string argsJson,
        [MarshalAs(UnmanagedType.BStr)] out string outResultJson
    );

    #region Product Detection

    /// <summary>
    /// Get the current AutoCAD product version
    /// </summary>
    /// <param name="sb">StringBuilder to receive the version string</param>
    /// <param name="size">Size of the StringBuilder buffer</param>
    /// <returns>Non-zero if successful, zero if failed</returns>
    [DllImport("userdata.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "?acudGetCurrentProduct@@YAIPEA_WK_N@Z")]
    public static extern uint acudGetCurrentProduct([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder sb, int size);

    /// <summary>
    /// Get the current product version as a string
    /// </summary>
    /// <returns>Product version string or null if failed</returns>
    public static string GetCurrentProduct()
    {
        try
        {
            var productBuilder = new System.Text.StringBuilder(100);
            // The size argument is the same 100 as the builder's capacity, so the size the native
            // side is told matches the buffer.
            var result = acudGetCurrentProduct(productBuilder, 100);
            // A zero return counts as failure and yields null; any non-zero return yields the
            // buffer's text.
            return result > 0 ? productBuilder.ToString() : null;
        }
        catch (Exception)
        {
            // Interop failures, such as the library or the entry point not being found, also come
            // back as null.
            return null;
        }
    }

    #endregion

    /// <summary>
    /// The cdecl attribute makes the function pointer passed to native code match the cdecl
    /// convention of the registration calls.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool AssistantCallbackDelegate
    (
        [MarshalAs(UnmanagedType.BStr)] string message,
        [MarshalAs(UnmanagedType.BStr)] string args,
        [MarshalAs(UnmanagedType.BStr)] out string outResult
    );

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PaletteLaunchCallbackDelegate
    (
        [MarshalAs(UnmanagedType.BStr)] string jsonPayload
    );
}
