namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;

/// <summary>
/// Level update - defines bulk property changes to items within a specific level
/// </summary>
public class LevelUpdate
{
        /// <summary>
        /// Level path to operate on (e.g., "Graphics", "Materials")
        /// </summary>
        public required string Level { get; set; }

        /// <summary>
        /// Filter expression using level fields directly (e.g., "Length>10")
        /// Fields like Length, Area, Value, Color refer to fields within this level
        /// </summary>
        public string? Filter { get; set; }

        /// <summary>
        /// Array of identifiers (names for named levels, indices/names for array levels)
        /// </summary>
        public string[]? Identifiers { get; set; }

        /// <summary>
        /// Properties to update - field name/value pairs to set on target level items
        /// </summary>
        public Dictionary<string, object?>? FieldsToUpdate { get; set; }
    }
