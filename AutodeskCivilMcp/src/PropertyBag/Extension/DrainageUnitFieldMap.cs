/*
 * Looks up the drainage design unit type for a field name, ignoring case; the lookup reports false
 * for blank or unknown names.
 */
using System;
using System.Collections.Generic;
using Autodesk.Civil.Internal;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

internal static class DrainageUnitFieldMap
{
    /// <summary>
    /// The case-insensitive comparer lets "SideInfiltrationRate" match "sideInfiltrationRate".
    /// </summary>
    private static readonly Dictionary<string, DrainageDesignUnitType> FieldToDrainageUnitType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sideInfiltrationRate"] = DrainageDesignUnitType.DrainageDesign_Unit_SideInfiltrationRate,
        ["bottomInfiltrationRate"] = DrainageDesignUnitType.DrainageDesign_Unit_BottomInfiltrationRate
    };

    public static bool TryGetDrainageUnitType(string fieldName, out DrainageDesignUnitType unitType)
    {
        unitType = default;
        // The blank check runs first, so a null name never reaches TryGetValue, which would throw;
        // on false, unitType is default.
        return !string.IsNullOrWhiteSpace(fieldName) && FieldToDrainageUnitType.TryGetValue(fieldName, out unitType);
    }
}
