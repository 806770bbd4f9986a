/*
 * Holds the AcDb DLL file name as a compile-time constant.
 */
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.Internal
{
    internal static class BuildInfo
    {
        public const string DllName_AcDb = "acdb26.dll";
    }
}
