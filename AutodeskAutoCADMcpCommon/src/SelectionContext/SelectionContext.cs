/*
 * Collects the document's pickfirst selection through the Editor and turns it into a serializable
 * summary. BuildSelectionContext resolves each selected object to a handle string and a type name,
 * then buckets handles per type into SelectionGroup records. The result carries all handles, the
 * per-type groups and a one-line summary. The caller must pass a started transaction, since every
 * object is opened through it.
 */
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.Util;

namespace Autodesk.AutoCAD.Mcp.Common.SelectionContext;

/// <summary>
/// Represents a group of selected objects of the same type.
/// </summary>
public class SelectionGroup
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("handles")]
    public string[] Handles { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Represents the complete selection context result.
/// </summary>
public class SelectionContextResult
{
    [JsonPropertyName("hasSelection")]
    public bool HasSelection { get; set; }

    [JsonPropertyName("selectionCount")]
    public int SelectionCount { get; set; }

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = string.Empty;

    [JsonPropertyName("groups")]
    public SelectionGroup[] Groups { get; set; } = Array.Empty<SelectionGroup>();

    [JsonPropertyName("handles")]
    public string[] Handles { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Service for building consolidated selection context.
/// </summary>
public static class SelectionContextService
{
    /// <summary>
    /// Builds selection context from current AutoCAD selection.
    /// </summary>
    /// <param name="doc">AutoCAD document.</param>
    /// <param name="db">AutoCAD database.</param>
    /// <param name="trans">Active transaction.</param>
    /// <returns>Selection context result with grouped objects and summary.</returns>
    public static SelectionContextResult BuildSelectionContext(Document doc, Database db, Transaction trans)
    {
        // SelectImplied reads the objects already selected before this call rather than prompting
        // the user, so it returns immediately with whatever is selected.
        PromptSelectionResult psr = doc.Editor.SelectImplied();
        
        // An empty or absent selection yields a populated result with empty arrays instead of
        // null, so serializers and callers never need a null check.
        if (psr == null || psr.Value == null || psr.Value.Count == 0)
        {
            return new SelectionContextResult
            {
                HasSelection = false,
                SelectionCount = 0,
                Summary = "No selection",
                Groups = Array.Empty<SelectionGroup>(),
                Handles = Array.Empty<string>()
            };
        }

        ObjectId[] objectIds = psr.Value.GetObjectIds();
        
        // Group objects by type
        Dictionary<string, List<string>> typeGroups = new Dictionary<string, List<string>>();
        List<string> allHandles = new List<string>();

        foreach (ObjectId objectId in objectIds)
        {
            // Skipped ids are not counted, so SelectionCount can be smaller than psr.Value.Count
            // when the selection holds erased or invalid entries.
            if (objectId.IsNull || objectId.IsErased || !objectId.IsValid)
                continue;

            string handle = ToolHelper.ObjectIdToString(objectId);
            allHandles.Add(handle);

            // Opening ForRead is enough because only the type is inspected; this requires trans to
            // be active on the same database as the selection.
            DBObject obj = trans.GetObject(objectId, OpenMode.ForRead);
            string[] typeNames = TypeRegistry.GetTypeNames(obj);
            // When the registry has no name for the object, the lowercased CLR class name is used,
            // e.g. a Line object becomes "line".
            string typeName = typeNames.Length > 0 ? typeNames[0] : obj.GetType().Name.ToLowerInvariant();

            if (!typeGroups.ContainsKey(typeName))
            {
                typeGroups[typeName] = new List<string>();
            }
            typeGroups[typeName].Add(handle);
        }

        // Build groups array
        SelectionGroup[] groups = typeGroups
            .OrderByDescending(g => g.Value.Count)
            .ThenBy(g => g.Key)
            .Select(g => new SelectionGroup
            {
                Type = g.Key,
                DisplayName = FormatDisplayName(g.Key),
                Count = g.Value.Count,
                Handles = g.Value.ToArray()
            })
            .ToArray();

        // Build summary text (one line)
        string summary = string.Join(", ", groups.Select(g =>
            $"{g.Count} {(g.Count == 1 ? g.DisplayName : g.DisplayName + "s")}"));

        // SelectionCount equals the sum of all group counts; for three lines and one circle the
        // groups come out count-first, and the summary reads "3 Lines, 1 Circle", with "s" added
        // only when a count is not 1.
        return new SelectionContextResult
        {
            HasSelection = true,
            SelectionCount = allHandles.Count,
            Summary = summary,
            Groups = groups,
            Handles = allHandles.ToArray()
        };
    }

    /// <summary>
    /// Formats type name for display (e.g., "block_reference" -> "Block Reference").
    /// </summary>
    private static string FormatDisplayName(string typeName)
    {
        // Null or empty input is returned unchanged rather than producing an empty string.
        if (string.IsNullOrEmpty(typeName))
            return typeName;

        // Split on underscores and capitalize each part
        string[] parts = typeName.Split('_');
        // Only each part's first character is uppercased and the rest is kept as is, so "arc_3d"
        // gives "Arc 3d"; consecutive underscores leave empty parts, which become extra spaces.
        return string.Join(" ", parts.Select(part => 
            part.Length > 0 ? char.ToUpperInvariant(part[0]) + part.Substring(1) : part));
    }
}
