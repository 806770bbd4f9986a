/*
 * Resolves the formatter method once, on first use, and caches the result, including a null one.
 * Callers get true or false instead of an exception when the method is missing or throws.
 */
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.Internal;
using UnitType = Autodesk.Civil.Internal.UnitType;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

/// <summary>
/// Formats Civil 3D values through the UnitValueFormatter.Format(UnitType, DBObject, double)
/// method, resolved by reflection; reports failure when that method is unavailable or yields no text.
/// </summary>
internal static class Civil3DUnitConverter
{
    /// <summary>
    /// The resolver catches its own errors, so Value yields either the matched method or null and
    /// never throws.
    /// </summary>
    private static readonly Lazy<MethodInfo?> FormatMethod = new(ResolveFormatMethod);

    public static bool IsSupported
    {
        get
        {
            try
            {
                // The first read performs the one-time reflection lookup, so checking support can
                // cost that lookup.
                return FormatMethod.Value != null;
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool TryFormat(double value, UnitType unitType, DBObject sourceObject, out string formatted)
    {
        formatted = string.Empty;

        if (sourceObject is null) return false;

        var method = FormatMethod.Value;
        if (method is null) return false;

        try
        {
            // The argument order must match the types array in ResolveFormatMethod. A non-string,
            // null or empty result falls through to false.
            if (method.Invoke(null, new object[] { unitType, sourceObject, value }) is string text
                && !string.IsNullOrEmpty(text))
            {
                formatted = text;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static MethodInfo? ResolveFormatMethod()
    {
        try
        {
            // The signature is matched exactly, so an overload with different parameter types
            // yields null.
            return typeof(UnitValueFormatter).GetMethod(
                "Format",
                BindingFlags.Public | BindingFlags.Static,
                binder: null,
                types: new[] { typeof(UnitType), typeof(DBObject), typeof(double) },
                modifiers: null);
        }
        catch
        {
            return null;
        }
    }
}
