using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System.Linq;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{

    #region Pressure Pipes

    /// <summary>
    /// Extract all PressurePart entities from pressure pipe networks
    /// </summary>
    private IEnumerable<PressurePart> GetPressurePartEntities(Database db)
    {
        // Throws if the database has no civil document; that throw happens before the try block,
        // so it reaches the caller instead of producing an empty result.
        var civilDoc = CivilDocument.GetCivilDocument(db);
        // Parts are added grouped by kind: all pipes first, then all fittings, then all
        // appurtenances, network by network within each group.
        var allPressurePartEntries = new List<PressurePart>();

        // A failure anywhere below drops the parts already collected and returns an empty
        // sequence, never a partial list.
        try
        {
            // Get all part IDs from every pressure pipe network
            var pipeIds = Utils.GetAllIdsFromCollection<PressurePipeNetwork>(db, civilDoc.GetPressurePipeNetworkIds(), network => network.GetPipeIds());
            // The network ids are fetched again for each part kind, so each of the three passes
            // reads the network collection separately.
            allPressurePartEntries.AddRange(GetEntitiesOfType<PressurePipe>(db, pipeIds).Cast<PressurePart>());

            var fittingIds = Utils.GetAllIdsFromCollection<PressurePipeNetwork>(db, civilDoc.GetPressurePipeNetworkIds(), network => network.GetFittingIds());
            allPressurePartEntries.AddRange(GetEntitiesOfType<PressureFitting>(db, fittingIds).Cast<PressurePart>());

            var appurtenanceIds = Utils.GetAllIdsFromCollection<PressurePipeNetwork>(db, civilDoc.GetPressurePipeNetworkIds(), network => network.GetAppurtenanceIds());
            allPressurePartEntries.AddRange(GetEntitiesOfType<PressureAppurtenance>(db, appurtenanceIds).Cast<PressurePart>());

            return allPressurePartEntries;
        }
        catch (System.Exception ex)
        {
            // The error is only written to the console, so callers see an empty result, not an
            // exception.
            System.Console.WriteLine($"Error getting pressure part entities: {ex.Message}");
            return Enumerable.Empty<PressurePart>();
        }
    }

    /// <summary>
    /// Extract pressure pipe network data from PressureNetworkPartData using the property-based approach
    /// </summary>
    private static T? ExtractPressurePartDataByContext<T>(PressureNetworkPartData partData, PressurePartContextType contextType)
    {
        // Any exception while reading properties or converting a value gives default(T), which
        // callers get as null.
        try
        {
            if (partData == null) return default(T);

            // Get all property IDs from the part data
            uint[] allPropertyIds = partData.GetAllPropertyIds();
            // A null id array gives the same null result as an array with no matching property.
            if (allPropertyIds == null) return default(T);

            // Iterate through all property IDs to find the one matching the context type
            foreach (uint propertyId in allPropertyIds)
            {
                // Get the property for this ID
                PressurePartProperty property = partData.GetProperty(propertyId);

                // Check if the property exists
                if (property?.HasValue != true) continue;

                // Check if this property matches the target context type
                if (!IsContextMatch(propertyId, contextType)) continue;

                // Get the value directly from the property
                object? value = property.Value;

                // The first matching property decides the result: a null value ends the search
                // even if a later id has the same context bits.
                if (value == null) return default(T);

                // Convert the value to the requested type
                if (typeof(T) == typeof(string))
                {
                    // Every value type converts to a string, so the string path never falls
                    // through to the next property.
                    return (T)(object)value.ToString()!;
                }
                else if (typeof(T) == typeof(double?) && double.TryParse(value.ToString(), out double doubleValue))
                {
                    // A matching property whose text does not parse as the requested type is
                    // skipped, and the loop goes on to the next matching id.
                    return (T)(object)doubleValue;
                }
                else if (typeof(T) == typeof(bool?) && bool.TryParse(value.ToString(), out bool boolValue))
                {
                    return (T)(object)boolValue;
                }
                else if (typeof(T) == typeof(int?) && int.TryParse(value.ToString(), out int intValue))
                {
                    return (T)(object)intValue;
                }
            }

            // No property matched the context, or none that matched could be parsed.
            return default(T);
        }
        catch
        {
            return default(T);
        }
    }

    /// <summary>
    /// Check if a property ID matches the target context type
    /// </summary>
    private static bool IsContextMatch(uint propertyId, PressurePartContextType contextType)
    {
        // A mask of uint values cannot throw, so this catch is never reached.
        try
        {
            // Extract the context type from the property ID
            // Mask to get the last 11 bits which represent the context/state field
            uint contextBits = propertyId & 0x000007FF; // Extract the last 11 bits
            // Only the low 11 bits are compared, so ids that differ only in their upper bits match
            // the same context; for example 0x1805 and 0x0805 both give 0x005.
            return contextBits == (uint)contextType;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extract string value from PressureNetworkPartData based on context type
    /// </summary>
    private static string? ExtractPressurePartDataString(PressureNetworkPartData partData, PressurePartContextType contextType)
    {
        // Gives null when no property matches, not an empty string.
        return ExtractPressurePartDataByContext<string>(partData, contextType);
    }

    /// <summary>
    /// Extract double value from PressureNetworkPartData based on context type
    /// </summary>
    private static double? ExtractPressurePartDataDouble(PressureNetworkPartData partData, PressurePartContextType contextType)
    {
        // Parses the value's text, so a number stored as text such as "12.5" still gives 12.5.
        return ExtractPressurePartDataByContext<double?>(partData, contextType);
    }

    /// <summary>
    /// Extract boolean value from PressureNetworkPartData based on context type
    /// </summary>
    private static bool? ExtractPressurePartDataBool(PressureNetworkPartData partData, PressurePartContextType contextType)
    {
        // bool.TryParse accepts only "true" or "false", ignoring case; a 0 or 1 value gives no
        // result.
        return ExtractPressurePartDataByContext<bool?>(partData, contextType);
    }

    /// <summary>
    /// Extract integer value from PressureNetworkPartData based on context type
    /// </summary>
    private static int? ExtractPressurePartDataInt(PressureNetworkPartData partData, PressurePartContextType contextType)
    {
        // Text with a fractional part such as "3.0" does not parse as an int and is skipped.
        return ExtractPressurePartDataByContext<int?>(partData, contextType);
    }

    #endregion Pressure Pipes

}
