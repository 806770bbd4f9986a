using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag;

/// <summary>
/// Converts a raw double value to a display-formatted string using the AutoCAD UnitType system.
/// Handles distances, angles, raw angles, areas, and volumes by applying the unit type's unit system.
/// </summary>
public static class AutoCADUnitConverter
{
    /// <summary>
    /// Formats <paramref name="value"/> as a display string according to the given UnitType.
    /// </summary>
    /// <param name="value">Raw double value (always stored/passed in internal AutoCAD units).</param>
    /// <param name="unitType">The UnitType classification of the value.</param>
    /// <param name="db">The database used to resolve current LUNITS/AUNITS settings.</param>
    /// <returns>A human-readable formatted string (e.g. architectural foot-inch notation).</returns>
    public static string ToDisplayText(double value, UnitType unitType, Database db)
    {
        // Without a database there are no unit settings, so the invariant-culture raw value is
        // returned.
        if (db == null)
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        try
        {
            // LUNITS is narrowed to short because FormatAreaOrVolume compares its raw value
            // against 3 and 4.
            short lunits = (short)db.Lunits;
            int luprec = db.Luprec;
            int auprec = db.Auprec;

            switch (unitType)
            {
                case UnitType.Distance:
                    // aReal2String applies Lunits format and precision from Luprec
                    return Converter.DistanceToString(value, (DistanceUnitFormat)lunits, luprec);

                case UnitType.Angle:
                    // rAngle2String applies Aunits format and Auprec precision
                    return Converter.AngleToString(value, (AngularUnitFormat)db.Aunits, auprec);

                // Raw angles are formatted through the RawAngleToString path, unlike
                // UnitType.Angle.
                case UnitType.AngleNotTransformed:
                    return Converter.RawAngleToString(value, (AngularUnitFormat)db.Aunits, auprec);

                case UnitType.Area:
                    // Apply Lunits format to the linear side, with sq-ft breakdown for Arch/Eng
                    return FormatAreaOrVolume(value, lunits, luprec, isVolume: false);

                case UnitType.Volume:
                    return FormatAreaOrVolume(value, lunits, luprec, isVolume: true);

                default:
                    return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // Fallback: if Converter throws (e.g. db not current), return raw double string.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private static string FormatAreaOrVolume(double value, short lunits, int luprec, bool isVolume)
    {
        // For Engineering (3) and Architectural (4) units, decimal sq/cu in is non-standard.
        // Show decimal sq/cu in a format close to AREA command alongside sq/cu ft equivalent.
        if (lunits == 3 || lunits == 4)
        {
            // Negative precision values all collapse to -1 before being passed on.
            int prec = luprec < 0 ? -1 : luprec;
            string primary;
            string altFt;
            if (isVolume)
            {
                primary = Converter.DistanceToString(value, DistanceUnitFormat.Decimal, prec);
                // 1728 = 12^3 cubic inches per cubic foot; for example 3456 cu in shows as 2 cu
                // ft.
                string ftVal = Converter.DistanceToString(value / 1728.0, DistanceUnitFormat.Decimal, prec);
                return $"{primary} cu in. ({ftVal} cu ft.)";
            }
            else
            {
                primary = Converter.DistanceToString(value, DistanceUnitFormat.Decimal, prec);
                // 144 = 12^2 square inches per square foot; for example 288 sq in shows as 2 sq
                // ft.
                altFt = Converter.DistanceToString(value / 144.0, DistanceUnitFormat.Decimal, prec);
                return $"{primary} sq in. ({altFt} sq ft.)";
            }
        }

        // For all other systems: format linear units + implied superscript (value is already in sq/cu units)
        return Converter.DistanceToString(value, (DistanceUnitFormat)lunits, luprec);
    }
}

/// <summary>
/// Internal mapping from well-known property FieldName strings to UnitType classifications.
/// Not part of the public API.
/// </summary>
internal static class AutoCADUnitFieldMap
{
    /// <summary>
    /// Lookups ignore case, so "Radius" and "radius" resolve to the same unit type.
    /// </summary>
    private static readonly Dictionary<string, UnitType> FieldToType =
        new Dictionary<string, UnitType>(StringComparer.OrdinalIgnoreCase)
        {
            // --- Distance ---
            ["length"] = UnitType.Distance,
            ["radius"] = UnitType.Distance,
            ["diameter"] = UnitType.Distance,
            ["circumference"] = UnitType.Distance,
            ["majorRadius"] = UnitType.Distance,
            ["minorRadius"] = UnitType.Distance,
            ["thickness"] = UnitType.Distance,
            ["vertices"] = UnitType.Distance,
            ["fixedExtensionLineLength"] = UnitType.Distance,
            ["defaultLength"] = UnitType.Distance,
            ["perimeter"] = UnitType.Distance,
            ["controlPoints"] = UnitType.Distance,
            ["fitPoints"] = UnitType.Distance,
            ["spacing"] = UnitType.Distance,
            ["originX"] = UnitType.Distance,
            ["originY"] = UnitType.Distance,
            ["originZ"] = UnitType.Distance,
            ["measurement"] = UnitType.Distance,
            ["toleranceLower"] = UnitType.Distance,
            ["toleranceUpper"] = UnitType.Distance,
            ["alternateUnitsScale"] = UnitType.Distance,
            ["alternateUnitsRounding"] = UnitType.Distance,
            ["roundDistance"] = UnitType.Distance,
            ["textGap"] = UnitType.Distance,
            ["dimensionLineExtension"] = UnitType.Distance,
            ["arrowSize"] = UnitType.Distance,
            ["extensionLineExtend"] = UnitType.Distance,
            ["extensionLineOffset"] = UnitType.Distance,
            ["radiusRatio"] = UnitType.Distance,
            ["width"] = UnitType.Distance,
            ["height"] = UnitType.Distance,
            ["depth"] = UnitType.Distance,
            ["elevation"] = UnitType.Distance,
            ["offset"] = UnitType.Distance,
            ["offsetX"] = UnitType.Distance,
            ["offsetY"] = UnitType.Distance,
            ["offsetZ"] = UnitType.Distance,
            ["textHeight"] = UnitType.Distance,
            ["textWidth"] = UnitType.Distance,
            ["textDepth"] = UnitType.Distance,
            ["textLandingGap"] = UnitType.Distance,
            ["breakSize"] = UnitType.Distance,
            ["textVerticalOffset"] = UnitType.Distance,
            ["centerMarkSize"] = UnitType.Distance,

            // --- Angle ---
            ["angle"] = UnitType.Angle,
            ["rotation"] = UnitType.Angle,
            ["startAngle"] = UnitType.Angle,
            ["endAngle"] = UnitType.Angle,
            ["totalAngle"] = UnitType.Angle,
            ["obliqueAngle"] = UnitType.Angle,
            ["patternAngle"] = UnitType.Angle,
            ["gradientAngle"] = UnitType.Angle,
            ["textRotation"] = UnitType.Angle,
            ["jogAngle"] = UnitType.Angle,

            // --- Area ---
            ["area"] = UnitType.Area,

            // --- Volume ---
            ["volume"] = UnitType.Volume,
        };

    /// <summary>
    /// Fields whose angles are displayed as raw angles.
    /// </summary>
    private static readonly HashSet<string> RawAngleFields =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rotation", "patternAngle", "gradientAngle", "textRotation", "jogAngle"
        };

    /// <summary>
    /// A null field name is treated as empty, which is not in the map, so the lookup returns false.
    /// </summary>
    public static bool TryGetUnitType(string fieldName, out UnitType unitType)
        => FieldToType.TryGetValue(fieldName ?? string.Empty, out unitType);

    /// <summary>
    /// Names in this set are also mapped to Angle above; callers check this set to choose raw
    /// formatting.
    /// </summary>
    public static bool IsRawAngleField(string fieldName)
        => !string.IsNullOrEmpty(fieldName) && RawAngleFields.Contains(fieldName);
}
