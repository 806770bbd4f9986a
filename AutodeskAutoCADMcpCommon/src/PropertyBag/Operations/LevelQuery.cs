using System.Text.Json;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;

/// <summary>
/// Level query - defines which fields to retrieve from a specific level
/// </summary>
public class LevelQuery
{
        /// <summary>
        /// Level path to query (e.g., "Geometry", "Materials")
        /// </summary>
        public required string Level { get; set; }

        /// <summary>
        /// Filter expression using level fields directly (e.g., "Length>10")
        /// Fields like Length, Area, Value, Color refer to fields within this level
        /// </summary>
        public string? Filter { get; set; }

        /// <summary>
        /// Maximum number of items to return
        /// </summary>
        public int Take { get; set; } = 200;

        /// <summary>
        /// Number of items to skip
        /// </summary>
        public int Skip { get; set; } = 0;

        /// <summary>
        /// Specific fields to return (if null, returns all fields)
        /// </summary>
        public string[]? Fields { get; set; }
    }
