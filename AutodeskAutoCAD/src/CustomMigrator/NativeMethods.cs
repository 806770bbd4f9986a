using System;
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// Returns a raw pointer rather than a string; callers have to convert it themselves.
    /// </summary>
    internal static class NativeMethods
    {
        // This method retrieves the current UI language of the product.
        [DllImport("userdata.dll", EntryPoint = "acudGetProductUILanguage", CharSet = CharSet.Auto)]
        public static extern IntPtr acudGetProductUILanguage();
    }
}
