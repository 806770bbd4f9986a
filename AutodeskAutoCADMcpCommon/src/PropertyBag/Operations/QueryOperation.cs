using System.Text.Json;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;

public class QueryOperation
{
    public required string Type { get; set; }
    public string[]? Handles { get; set; }
    public string[]? Fields { get; set; }
    public string? Filter { get; set; }
    public int Take { get; set; } = 200;
    public int Skip { get; set; } = 0;

    /// <summary>
    /// Level queries - defines which fields to retrieve from specific levels
    /// When specified, replaces Fields/FilterExpression for the main type and allows targeted level queries
    /// </summary>
    public LevelQuery[]? LevelQueries { get; set; }

    /// <summary>
    /// If true, exclude items where any of the specified LevelQueries returns no matches
    /// (empty sublist after filtering/projection). Applies when LevelQueries are present.
    /// </summary>
    public bool RequireNonEmptyLevels { get; set; } = false;

    /// <summary>
    /// Validate schemas for query operation
    /// </summary>
    public List<string> ValidateSchemas()
    {
        var errors = new List<string>();

        // An unknown type stops validation at once, because every later check reads that type's
        // schema.
        if (!TypeRegistry.IsValidType(Type))
        {
            errors.Add($"Unknown type '{Type}'");
            return errors;
        }

        var schemaDefinition = TypeRegistry.GetSchemaDefinition(Type);

        // Get schema definition and validate fields
        var fields = Fields ?? Array.Empty<string>();
        // The registry check runs first; the per-field scan below runs only when the registry
        // rejects the set, so error text is built only on failure.
        if (fields.Length > 0 && !TypeRegistry.AreValidFields(Type, fields))
        {
            // Allow nested properties (like Contours.Length) if any part is valid
            var validFields = schemaDefinition?.Fields?.Select(f => f.Name).ToArray() ?? Array.Empty<string>();
            var invalidFields = fields.Where(field =>
            {
                // A dotted path such as "Contours.Length" is judged by its first segment alone, so
                // any suffix after a valid base field passes.
                if (field.Contains('.'))
                {
                    var baseField = field.Split('.')[0];
                    return !validFields.Any(vf => string.Equals(vf, baseField, StringComparison.OrdinalIgnoreCase));
                }
                return !validFields.Any(vf => string.Equals(vf, field, StringComparison.OrdinalIgnoreCase));
            }).ToArray();

            // If the registry rejected the set but every field passes this case-insensitive,
            // base-segment scan, no error is added.
            if (invalidFields.Any())
            {
                errors.Add($"Invalid fields: {string.Join(", ", invalidFields)}");
                errors.Add($"Available fields: {string.Join(", ", validFields)}");
            }
        }

        // Validate LevelQueries if specified (for query operations)
        if (LevelQueries?.Length > 0)
        {
            // Levels are compared by Path, case-insensitively, and duplicate requests are reported
            // once per occurrence.
            var requestedLevels = LevelQueries.Select(lq => lq.Level).ToArray();

            // Get valid levels from schema
            var validLevels = schemaDefinition?.Levels?.Select(l => l.Path).ToArray() ?? Array.Empty<string>();

            // Check if any requested levels are invalid
            if (!TypeRegistry.AreValidLevels(Type, requestedLevels))
            {
                var invalidLevels = requestedLevels.Where(levelPath =>
                    !validLevels.Any(vl => string.Equals(vl, levelPath, StringComparison.OrdinalIgnoreCase))
                ).ToArray();

                if (invalidLevels.Any())
                {
                    errors.Add($"Invalid levels: {string.Join(", ", invalidLevels)}");
                    errors.Add($"Available levels: {string.Join(", ", validLevels)}");
                }
            }

            // Also validate fields within each level query
            foreach (var levelQuery in LevelQueries)
            {
                // Fields of an unknown level are skipped here, because that level has already been
                // reported as invalid above.
                if (levelQuery.Fields?.Length > 0 && validLevels.Any(vl => string.Equals(vl, levelQuery.Level, StringComparison.OrdinalIgnoreCase)))
                {
                    // Find the level definition and validate its fields
                    var levelDef = schemaDefinition?.Levels?.FirstOrDefault(l => string.Equals(l.Path, levelQuery.Level, StringComparison.OrdinalIgnoreCase));
                    // Level field names are matched in full, so dotted paths are not accepted at
                    // this depth.
                    if (levelDef != null)
                    {
                        var validLevelFields = levelDef.Fields?.Select(f => f.Name).ToArray() ?? Array.Empty<string>();
                        var invalidLevelFields = levelQuery.Fields.Where(field =>
                            !validLevelFields.Any(vf => string.Equals(vf, field, StringComparison.OrdinalIgnoreCase))
                        ).ToArray();

                        if (invalidLevelFields.Any())
                        {
                            errors.Add($"Invalid level fields for '{levelQuery.Level}': {string.Join(", ", invalidLevelFields)}");
                            errors.Add($"Available level fields for '{levelQuery.Level}': {string.Join(", ", validLevelFields)}");
                        }
                    }
                }
            }
        }

        return errors;
    }

    /// <summary>
    /// Validate logic for query operation
    /// </summary>
    public List<string> ValidateLogic()
    {
        // No specific logic validation needed for query operations
        return new List<string>();
    }

    /// <summary>
    /// Validate array of query operations and return error JSON if invalid
    /// </summary>
    public static string? ValidateQueriesAndGetErrorJson(QueryOperation[] queries)
    {
        // Pairs each failing query with its position in the input array, so callers can tell which
        // query failed.
        var allErrors = new List<(int index, string error)>();

        for (var i = 0; i < queries.Length; i++)
        {
            // Collect all errors from each query operation
            var schemaErrors = queries[i].ValidateSchemas();
            var logicErrors = queries[i].ValidateLogic();
            // Schema errors come before logic errors within one query's message.
            var queryErrors = schemaErrors.Concat(logicErrors).ToArray();

            // Add each error with its query index for context
            if (queryErrors.Any())
            {
                // One query's errors are merged into a single "; "-separated string, so each
                // failing query yields one detail entry.
                var queryErrorText = string.Join("; ", queryErrors);
                allErrors.Add((i, queryErrorText));
            }
        }

        // If no validation errors, return null
        if (!allErrors.Any())
        {
            // Null, not empty JSON, means every query passed; an empty input array also returns
            // null.
            return null;
        }

        // Format and return error JSON
        var errorObj = new
        {
            error = "Invalid query operations",
            count = allErrors.Count,
            details = allErrors.Select(e => new { index = e.index, error = e.error })
        };
        // Example output: {"error":"Invalid query
        // operations","count":1,"details":[{"index":2,"error":"Unknown type 'X'"}]}.
        return JsonSerializer.Serialize(errorObj);
    }
}
