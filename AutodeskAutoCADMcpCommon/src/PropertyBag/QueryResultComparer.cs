/*
 * Compares two JSON query responses, a current one and a template, query by query, and returns the
 * differences as a JSON string. Compare parses both inputs and checks that each holds a results
 * array whose length matches the queries. It also checks that the key field is in every explicit
 * field list. For each query it diffs the root data objects, then each requested level, pairing
 * objects by the key field's value. Root and level diffs share one shape: a flat list of objects
 * tagged with diff_type, plus a summary of counts, capped at 500 diffs.
 */
using System.Text.Json;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag;

public class QueryResultComparer
{
    /// <summary>
    /// Parse failures, error payloads and shape mismatches come back as a JSON object with error
    /// and details instead of being thrown. compareByField names the property used to pair objects
    /// between the two sides.
    /// </summary>
    public string Compare(string currentJson, string templateJson, QueryOperation[] queries, string compareByField = "name")
    {
        JsonElement currentRoot;
        JsonElement templateRoot;

        try
        {
            currentRoot = JsonDocument.Parse(currentJson).RootElement;
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { error = "Failed to parse current JSON", details = ex.Message });
        }

        try
        {
            templateRoot = JsonDocument.Parse(templateJson).RootElement;
        }
        catch (JsonException ex)
        {
            return JsonSerializer.Serialize(new { error = "Failed to parse template JSON", details = ex.Message });
        }

        // An input whose top level is an object with an error property is treated as a failed
        // upstream result, and the whole input text is echoed back as details.
        if (currentRoot.ValueKind == JsonValueKind.Object && currentRoot.TryGetProperty("error", out _))
        {
            return JsonSerializer.Serialize(new { error = "Current JSON contains error", details = currentJson });
        }

        if (templateRoot.ValueKind == JsonValueKind.Object && templateRoot.TryGetProperty("error", out _))
        {
            return JsonSerializer.Serialize(new { error = "Template JSON contains error", details = templateJson });
        }

        List<object> comparisons = new List<object>();

        // Both inputs must be objects with a results array; the i-th element of each array is
        // taken as the result of queries[i].
        var currentQueryResults = ExtractQueryResults(currentRoot);
        var templateQueryResults = ExtractQueryResults(templateRoot);

        if (currentQueryResults == null || templateQueryResults == null)
        {
            return JsonSerializer.Serialize(new
            {
                error = "Invalid query result format",
                details = "Expected array of query results but got different format",
                currentStructure = currentRoot.ValueKind.ToString(),
                templateStructure = templateRoot.ValueKind.ToString()
            });
        }

        // Results are paired with queries by position, so any count difference stops the whole
        // comparison. For example, 3 queries with 3 current but 2 template results return only
        // this mismatch error.
        if (currentQueryResults.Length != queries.Length || templateQueryResults.Length != queries.Length)
        {
            return JsonSerializer.Serialize(new
            {
                error = "Query count mismatch",
                details = $"Expected {queries.Length} queries, but got {currentQueryResults.Length} current results and {templateQueryResults.Length} template results"
            });
        }

        for (int i = 0; i < queries.Length; i++)
        {
            var query = queries[i];

            // Validate compareByField is in fields arrays for ALL queries
            var validationErrors = new List<string>();
            // An empty or null field list means every field is returned, so the key field is only
            // required when an explicit list is given. The check ignores case, as do the later
            // property lookups.
            if (query.Fields != null && query.Fields.Length > 0 && !query.Fields.Contains(compareByField, StringComparer.OrdinalIgnoreCase))
            {
                validationErrors.Add($"Root level: compareByField '{compareByField}' must be included in fields array");
            }

            if (query.LevelQueries != null)
            {
                foreach (var lq in query.LevelQueries)
                {
                    if (lq.Fields != null && lq.Fields.Length > 0 && !lq.Fields.Contains(compareByField, StringComparer.OrdinalIgnoreCase))
                    {
                        validationErrors.Add($"Level '{lq.Level}': compareByField '{compareByField}' must be included in fields array");
                    }
                }
            }

            // A query that fails the key-field check gets an error entry instead of comparisons,
            // and the loop moves on to the next query.
            if (validationErrors.Count > 0)
            {
                comparisons.Add(new Dictionary<string, object>
                {
                    ["queryIndex"] = i,
                    ["type"] = query.Type,
                    ["error"] = string.Join("; ", validationErrors)
                });
                continue;
            }

            JsonElement? currentQueryResult = currentQueryResults[i];
            JsonElement? templateQueryResult = templateQueryResults[i];

            var comparison = new Dictionary<string, object>();

            // Compare root level data
            var rootComparison = CompareRootLevel(currentQueryResult, templateQueryResult, query, compareByField);
            comparison["root"] = rootComparison;

            // Compare level data if query has levels
            if (query.LevelQueries != null && query.LevelQueries.Length > 0)
            {
                foreach (var levelQuery in query.LevelQueries)
                {
                    // Each level is compared from the query's full data array, separately from the
                    // root comparison and its filtering, and its result is stored with the level
                    // path as key.
                    var levelComparison = CompareLevelData(currentQueryResult, templateQueryResult, query, levelQuery, compareByField);
                    comparison[levelQuery.Level] = levelComparison;
                }
            }

            comparisons.Add(new Dictionary<string, object>
            {
                ["queryIndex"] = i,
                ["type"] = query.Type,
                ["comparisons"] = comparison
            });
        }

        // The result wraps the per-query entries, in query order, with fixed hint strings for
        // whoever reads the diff.
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["hints"] = new[]
            {
                "Items with diff_type='current'/'template' are pairs (same name, consecutive). Compare them to see differences.",
                "IMPORTANT: These diff results are definitive for the queried data - trust the comparison and avoid re-querying to verify."
            },
            ["comparisons"] = comparisons
        });
    }

    /// <summary>
    /// Returns null rather than an empty array when results is absent or not an array, which
    /// Compare turns into the format error.
    /// </summary>
    private JsonElement[]? ExtractQueryResults(JsonElement root)
    {
        if (root.TryGetProperty("results", out var resultsElement) &&
            resultsElement.ValueKind == JsonValueKind.Array)
        {
            return resultsElement.EnumerateArray().ToArray();
        }
        return null;
    }

    /// <summary>
    /// A result without a data array counts as having no objects, so every object on the other side
    /// then shows up as missing or non-standard.
    /// </summary>
    private JsonElement[] ExtractDataFromQueryResult(JsonElement queryResult)
    {
        if (queryResult.TryGetProperty("data", out var dataElement) &&
            dataElement.ValueKind == JsonValueKind.Array)
        {
            return dataElement.EnumerateArray().ToArray();
        }

        return Array.Empty<JsonElement>();
    }

    private object CompareRootLevel(JsonElement? current, JsonElement? template, QueryOperation query, string compareByField)
    {
        JsonElement[] currentData = current.HasValue ? ExtractDataFromQueryResult(current.Value) : Array.Empty<JsonElement>();
        JsonElement[] templateData = template.HasValue ? ExtractDataFromQueryResult(template.Value) : Array.Empty<JsonElement>();

        // Filter to only requested fields (excludes auto-added level fields)
        var currentFiltered = currentData.Select(obj => FilterToRequestedFields(obj, query.Fields, query.LevelQueries, compareByField)).ToArray();
        var templateFiltered = templateData.Select(obj => FilterToRequestedFields(obj, query.Fields, query.LevelQueries, compareByField)).ToArray();

        // The diff sees only the filtered copies, so a change in a field that was not requested
        // never counts as a difference.
        return CompareObjects(currentFiltered, templateFiltered, compareByField);
    }

    private object CompareLevelData(
        JsonElement? current,
        JsonElement? template,
        QueryOperation query,
        LevelQuery levelQuery,
        string compareByField)
    {
        JsonElement[] currentData = current.HasValue ? ExtractDataFromQueryResult(current.Value) : Array.Empty<JsonElement>();
        JsonElement[] templateData = template.HasValue ? ExtractDataFromQueryResult(template.Value) : Array.Empty<JsonElement>();

        // Root objects are keyed by the compare field first. Objects that lack it or have an empty
        // key are skipped along with all their level items, and a repeated key keeps only the last
        // object. The key becomes the ParentKey of each extracted item.
        var currentLookup = BuildLookup(currentData, compareByField);
        var templateLookup = BuildLookup(templateData, compareByField);

        var currentLevelObjects = new List<LevelItem>();
        var templateLevelObjects = new List<LevelItem>();

        foreach (var kvp in currentLookup)
        {
            var levelItems = ExtractLevelObjects(kvp.Value, levelQuery.Level, kvp.Key);
            currentLevelObjects.AddRange(levelItems);
        }

        foreach (var kvp in templateLookup)
        {
            var levelItems = ExtractLevelObjects(kvp.Value, levelQuery.Level, kvp.Key);
            templateLevelObjects.AddRange(levelItems);
        }

        // Filter to only requested fields (excludes auto-added parent fields)
        // Note: No excludeFields for level items - they don't have level denotation fields at their level
        var currentFiltered = currentLevelObjects.Select(item => new LevelItem
        {
            Object = FilterToFields(item.Object, levelQuery.Fields, null, compareByField),
            ParentKey = item.ParentKey,
            ParentPath = item.ParentPath
        }).ToArray();
        var templateFiltered = templateLevelObjects.Select(item => new LevelItem
        {
            Object = FilterToFields(item.Object, levelQuery.Fields, null, compareByField),
            ParentKey = item.ParentKey,
            ParentPath = item.ParentPath
        }).ToArray();

        // Level items are filtered by the level's own field list with no exclusions; with an empty
        // list they are compared whole.
        return CompareLevelItems(currentFiltered, templateFiltered, compareByField);
    }

    /// <summary>
    /// Root filtering differs from level filtering only in that it also removes the property names
    /// under which level data is nested.
    /// </summary>
    private JsonElement FilterToRequestedFields(JsonElement obj, string[]? requestedFields, LevelQuery[]? levelQueries, string? compareByField = null)
    {
        // If no fields specified, return whole object
        if (requestedFields == null || requestedFields.Length == 0)
            return obj;

        // Build set of level denotation fields to exclude (e.g., "AttributeDefinitions", "AttributeDefinitionsMeta")
        // Level denotation fields are auto-added by ResultAssembler but shouldn't be shown in diff output
        var excludeFieldNames = new HashSet<string>();
        // Only the first path segment matters. For a level "Blocks.Attributes", the names "Blocks"
        // and "BlocksMeta" are dropped even if the query lists them, and they are matched with
        // exact case.
        if (levelQueries != null)
        {
            foreach (var levelQuery in levelQueries)
            {
                // Extract parent field name from level path (e.g., "AttributeDefinitions" from "AttributeDefinitions")
                var pathParts = levelQuery.Level.Split('.');
                excludeFieldNames.Add(pathParts[0]);
                excludeFieldNames.Add(pathParts[0] + "Meta");
            }
        }

        return FilterToFields(obj, requestedFields, excludeFieldNames, compareByField);
    }

    /// <summary>
    /// Builds a new object holding only the listed fields that exist on obj, plus the key field.
    /// Listed fields missing from obj are left out rather than written as null.
    /// </summary>
    private JsonElement FilterToFields(JsonElement obj, string[] fields, HashSet<string>? excludeFields = null, string? compareByField = null)
    {
        if (fields == null || fields.Length == 0)
            return obj;

        // Case-insensitive keys let the check below find the key field even when the query spelled
        // it differently. Output property names use the spelling from the fields list.
        var filteredDict = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

        // Add requested fields
        foreach (var field in fields)
        {
            // Skip fields that should be excluded
            if (excludeFields != null && excludeFields.Contains(field))
                continue;

            if (TryGetPropertyIgnoreCase(obj, field, out var value))
            {
                // Clone detaches the value from its source document so it stays usable after this
                // method returns.
                filteredDict[field] = value.Clone();
            }
        }

        // Always include compareByField if it exists and wasn't already added
        // This ensures we can display the object identifier (e.g., name) without modifying the query
        if (!string.IsNullOrEmpty(compareByField) && !filteredDict.ContainsKey(compareByField))
        {
            if (TryGetPropertyIgnoreCase(obj, compareByField, out var compareValue))
            {
                filteredDict[compareByField] = compareValue.Clone();
            }
        }

        // Convert dictionary to JsonElement
        string filteredJson = JsonSerializer.Serialize(filteredDict);
        // Both sides are rebuilt through the same field list, so matching values serialize to
        // matching raw text whatever their original property order or formatting. Objects returned
        // unfiltered earlier keep their original text.
        return JsonSerializer.Deserialize<JsonElement>(filteredJson);
    }

    /// <summary>
    /// Splits a dotted level path and collects every item at its last segment beneath rootObj,
    /// tagging each item with the root object's key.
    /// </summary>
    private List<LevelItem> ExtractLevelObjects(JsonElement rootObj, string levelPath, string parentKey)
    {
        List<LevelItem> result = new List<LevelItem>();
        string[] pathParts = levelPath.Split('.');

        NavigateLevel(rootObj, pathParts, 0, parentKey, new List<string>(), result);

        return result;
    }

    /// <summary>
    /// Walks one path segment per depth; at each step the named property must be an array, or that
    /// branch yields nothing. Item names gathered on the way, including the leaf's own name, form
    /// the path. For "Blocks.Attributes", attribute A1 inside block B1 gets ParentPath "B1 &gt;
    /// A1".
    /// </summary>
    private void NavigateLevel(JsonElement current, string[] pathParts, int depth, string rootParentKey, List<string> parentPath, List<LevelItem> result)
    {
        if (depth >= pathParts.Length)
            return;

        string levelName = pathParts[depth];

        // Unlike the key and field lookups, level names are matched with exact case here.
        if (!current.TryGetProperty(levelName, out var levelElement) || levelElement.ValueKind != JsonValueKind.Array)
            return;

        bool isLastLevel = (depth == pathParts.Length - 1);

        foreach (var itemElement in levelElement.EnumerateArray())
        {
            // The path uses the name property whatever compareByField is; items without a name
            // appear as ?.
            string? itemName = itemElement.TryGetProperty("name", out var nameProperty) ? nameProperty.GetString() : "?";
            var currentPath = new List<string>(parentPath) { itemName ?? "?" };

            if (isLastLevel)
            {
                // This is a leaf level - add it with path context
                result.Add(new LevelItem
                {
                    Object = itemElement,
                    ParentKey = rootParentKey,
                    ParentPath = string.Join(" > ", currentPath)
                });
                continue;
            }

            // Intermediate items are not added themselves; only items at the last segment reach
            // result.
            NavigateLevel(itemElement, pathParts, depth + 1, rootParentKey, currentPath, result);
        }
    }

    /// <summary>
    /// Maps each object's key-field value, as text, to that object. The field name is matched
    /// without regard to case, but the key values are compared exactly.
    /// </summary>
    private Dictionary<string, JsonElement> BuildLookup(JsonElement[] objects, string keyField)
    {
        Dictionary<string, JsonElement> lookup = new Dictionary<string, JsonElement>();

        foreach (var obj in objects)
        {
            if (TryGetPropertyIgnoreCase(obj, keyField, out var keyProperty))
            {
                // Safe conversion - handles strings, numbers, booleans, nulls
                string key = keyProperty.ToString();

                // Objects whose key reads as empty text are skipped, which includes an empty
                // string value. Numbers are keyed by their text, so 5 becomes "5".
                if (!string.IsNullOrEmpty(key))
                {
                    // A repeated key overwrites the earlier entry, so only the last object with
                    // that key is compared.
                    lookup[key] = obj;
                }
            }
        }

        return lookup;
    }

    /// <summary>
    /// Field names are matched without regard to case, as the query and the key check match them.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement obj, string name, out JsonElement value)
    {
        // This is a linear scan. If an object has two names that differ only by case, the first
        // one in document order is used.
        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Sorts the paired objects into three groups. Keys only in the template are
    /// missing_in_current, and keys only in current are non_standard. Shared keys whose text
    /// differs yield a current entry followed by its template entry.
    /// </summary>
    private object CompareObjects(JsonElement[] currentObjs, JsonElement[] templateObjs, string compareByField)
    {
        Dictionary<string, JsonElement> currentLookup = BuildLookup(currentObjs, compareByField);
        Dictionary<string, JsonElement> templateLookup = BuildLookup(templateObjs, compareByField);

        // Build flat array with type denotation as a field
        const int MaxDiffs = 500;
        var diffItems = new List<object>();
        int missingCount = 0, nonStandardCount = 0, differentCount = 0;
        int totalDiffs = 0;

        // The groups are emitted in this order, each sorted by key, so when the cap is reached the
        // later groups are the ones cut.
        foreach (string name in templateLookup.Keys.Except(currentLookup.Keys).OrderBy(k => k))
        {
            if (totalDiffs < MaxDiffs)
            {
                diffItems.Add(CreateFlatDiffItem(templateLookup[name], "missing_in_current"));
                totalDiffs++;
            }
            missingCount++;
        }
        foreach (string name in currentLookup.Keys.Except(templateLookup.Keys).OrderBy(k => k))
        {
            if (totalDiffs < MaxDiffs)
            {
                diffItems.Add(CreateFlatDiffItem(currentLookup[name], "non_standard"));
                totalDiffs++;
            }
            nonStandardCount++;
        }
        foreach (string name in currentLookup.Keys.Intersect(templateLookup.Keys).OrderBy(k => k))
        {
            // Equality means identical raw JSON text, so a difference in property order or number
            // formatting also counts as a change.
            if (currentLookup[name].GetRawText() != templateLookup[name].GetRawText())
            {
                if (totalDiffs < MaxDiffs)
                {
                    diffItems.Add(CreateFlatDiffItem(currentLookup[name], "current"));
                    diffItems.Add(CreateFlatDiffItem(templateLookup[name], "template"));
                    // A changed pair adds two entries but counts as one diff toward the cap, so
                    // the list can hold up to 1000 entries.
                    totalDiffs++;
                }
                differentCount++;
            }
        }

        int actualTotalDiffs = missingCount + nonStandardCount + differentCount;
        // Counting continues past the cap. With 498 missing and 5 non-standard keys, 500 diffs are
        // shown, the total is 503, and the summary gains the truncation fields.
        bool wasTruncated = actualTotalDiffs > MaxDiffs;

        var result = new Dictionary<string, object>
        {
            ["missingCount"] = missingCount,
            ["nonStandardCount"] = nonStandardCount,
            ["differentCount"] = differentCount
        };

        // The diffsShown, totalDiffs and warning fields appear only when the cap was exceeded.
        if (wasTruncated)
        {
            result["diffsShown"] = totalDiffs;
            result["totalDiffs"] = actualTotalDiffs;
            result["warning"] = $"Results truncated to {MaxDiffs} diffs. Use type or field filters for complete comparison.";
        }

        return new { diffs = diffItems.ToArray(), summary = result };
    }

    /// <summary>
    /// Uses the same grouping and cap as CompareObjects, but keys items by path plus key value, so
    /// items with the same name under different parents stay distinct. Items without the key field
    /// are dropped, and repeats under one path keep the last.
    /// </summary>
    private object CompareLevelItems(LevelItem[] currentItems, LevelItem[] templateItems, string compareByField)
    {
        // Build composite key: "ParentPath::CompareByFieldValue" for uniqueness across full path
        Dictionary<string, LevelItem> currentLookup = new Dictionary<string, LevelItem>();
        Dictionary<string, LevelItem> templateLookup = new Dictionary<string, LevelItem>();

        foreach (var item in currentItems)
        {
            if (TryGetPropertyIgnoreCase(item.Object, compareByField, out var fieldProperty))
            {
                // For example, ParentPath "B1 > A1" with name "A1" gives the key "B1 > A1::A1".
                string key = $"{item.ParentPath}::{fieldProperty}";
                currentLookup[key] = item;
            }
        }

        foreach (var item in templateItems)
        {
            if (TryGetPropertyIgnoreCase(item.Object, compareByField, out var fieldProperty))
            {
                string key = $"{item.ParentPath}::{fieldProperty}";
                templateLookup[key] = item;
            }
        }

        // Build flat array with type denotation as a field
        const int MaxDiffs = 500;
        var diffItems = new List<object>();
        int missingCount = 0, nonStandardCount = 0, differentCount = 0;
        int totalDiffs = 0;

        foreach (string key in templateLookup.Keys.Except(currentLookup.Keys).OrderBy(k => k))
        {
            if (totalDiffs < MaxDiffs)
            {
                diffItems.Add(CreateFlatLevelDiffItem(templateLookup[key], "missing_in_current"));
                totalDiffs++;
            }
            missingCount++;
        }
        foreach (string key in currentLookup.Keys.Except(templateLookup.Keys).OrderBy(k => k))
        {
            if (totalDiffs < MaxDiffs)
            {
                diffItems.Add(CreateFlatLevelDiffItem(currentLookup[key], "non_standard"));
                totalDiffs++;
            }
            nonStandardCount++;
        }
        foreach (string key in currentLookup.Keys.Intersect(templateLookup.Keys).OrderBy(k => k))
        {
            if (currentLookup[key].Object.GetRawText() != templateLookup[key].Object.GetRawText())
            {
                if (totalDiffs < MaxDiffs)
                {
                    diffItems.Add(CreateFlatLevelDiffItem(currentLookup[key], "current"));
                    diffItems.Add(CreateFlatLevelDiffItem(templateLookup[key], "template"));
                    totalDiffs++;
                }
                differentCount++;
            }
        }

        int actualTotalDiffs = missingCount + nonStandardCount + differentCount;
        bool wasTruncated = actualTotalDiffs > MaxDiffs;

        var result = new Dictionary<string, object>
        {
            ["missingCount"] = missingCount,
            ["nonStandardCount"] = nonStandardCount,
            ["differentCount"] = differentCount
        };

        if (wasTruncated)
        {
            result["diffsShown"] = totalDiffs;
            result["totalDiffs"] = actualTotalDiffs;
            result["warning"] = $"Results truncated to {MaxDiffs} diffs. Use type or field filters for complete comparison.";
        }

        return new { diffs = diffItems.ToArray(), summary = result };
    }

    /// <summary>
    /// Copies the object's properties into a dictionary and adds diff_type, replacing any property
    /// already named diff_type. A JSON null object yields only the diff_type entry.
    /// </summary>
    private object CreateFlatDiffItem(JsonElement obj, string diffType)
    {
        var flatItem = JsonSerializer.Deserialize<Dictionary<string, object>>(obj.GetRawText());
        if (flatItem != null)
        {
            flatItem["diff_type"] = diffType;
        }
        return flatItem ?? new Dictionary<string, object> { ["diff_type"] = diffType };
    }

    /// <summary>
    /// Works like CreateFlatDiffItem but also records the root key and the item path so the item
    /// can be located. These three names overwrite same-named properties of the item.
    /// </summary>
    private object CreateFlatLevelDiffItem(LevelItem levelItem, string diffType)
    {
        var flatItem = JsonSerializer.Deserialize<Dictionary<string, object>>(levelItem.Object.GetRawText());
        if (flatItem != null)
        {
            flatItem["parentKey"] = levelItem.ParentKey;
            flatItem["parentPath"] = levelItem.ParentPath;
            flatItem["diff_type"] = diffType;
        }
        return flatItem ?? new Dictionary<string, object>
        {
            ["parentKey"] = levelItem.ParentKey,
            ["parentPath"] = levelItem.ParentPath,
            ["diff_type"] = diffType
        };
    }

    /// <summary>
    /// One extracted level item: the item object, the key of the root object it came from, and the
    /// " &gt; "-joined names from the first level down to the item itself.
    /// </summary>
    private class LevelItem
    {
        public JsonElement Object { get; set; }
        public string ParentKey { get; set; } = string.Empty;
        public string ParentPath { get; set; } = string.Empty;
    }
}
