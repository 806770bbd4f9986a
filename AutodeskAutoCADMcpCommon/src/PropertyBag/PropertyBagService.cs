using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Context;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Filtering;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.AutoCAD.Mcp.Common.SelectionContext;
using Autodesk.AutoCAD.Mcp.Common.Util;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag;
public class PropertyBagService
{
    private class FlattenedItem
    {
        public JsonElement Item { get; set; }
        public Dictionary<string, Dictionary<string, string>> ParentContext { get; set; }
    }
    public string AggregatePropertyBags(AggregateOperation[] operations)
    {
        var results = new List<object>();

        foreach (var op in operations)
        {
            try
            {
                // VALIDATE: If level is specified, rollupBy keys must reference reachable parents
                if (!string.IsNullOrEmpty(op.Level) && op.RollupBy != null && op.RollupBy.Count > 0)
                {
                    // rollupBy may only name "__root" or a proper ancestor of the level. Example:
                    // level "A.B.C" allows __root, A and B, but not C.
                    var levelParts = op.Level.Split('.');
                    var validKeys = new List<string> { "__root" }; // __root always valid

                    // Add all intermediate level paths as valid rollup sources
                    for (int i = 0; i < levelParts.Length - 1; i++)
                    {
                        validKeys.Add(levelParts[i]);
                    }

                    // Check if any rollupBy key is invalid
                    var invalidKeys = op.RollupBy.Keys.Where(k => !validKeys.Contains(k)).ToList();
                    if (invalidKeys.Any())
                    {
                        throw new ArgumentException(
                            $"rollupBy contains invalid keys: {string.Join(", ", invalidKeys)}. " +
                            $"Valid keys for level '{op.Level}': {string.Join(", ", validKeys)} " +
                            $"(__root = root object fields, intermediate levels = parent context fields)");
                    }
                }
                
                // Without aggregations the operation defaults to a single count.
                var aggregations = op.Aggregations ?? new[] { new AggregationSpec { Type = "count" } };

                // VALIDATE: Check all aggregation types and field requirements upfront
                foreach (var spec in aggregations)
                {
                    // All specs are checked before any run, so one bad spec fails the operation
                    // without partial results; other operations still run because each has its own
                    // catch.
                    var aggType = spec.Type.ToLowerInvariant();

                    // Validate type
                    if (aggType != "count" && aggType != "sum" && aggType != "avg" &&
                        aggType != "min" && aggType != "max" && aggType != "minabs" && aggType != "maxabs")
                    {
                        throw new ArgumentException(
                            $"Invalid aggregation type '{spec.Type}'. Must be: count, sum, avg, min, max, minabs, maxabs");
                    }

                    // Validate field requirement
                    if (aggType != "count" && string.IsNullOrEmpty(spec.Field))
                    {
                        throw new ArgumentException(
                            $"Aggregation type '{spec.Type}' requires a field");
                    }
                }

                var result = ExecuteAggregation(op, aggregations);
                results.Add(result);
            }
            catch (Exception ex)
            {
                // A failed operation becomes an entry with an error message, so one bad operation
                // does not lose the results of the others.
                results.Add(new
                {
                    type = op.Type,
                    level = op.Level,
                    error = ex.Message
                });
            }
        }

        return JsonSerializer.Serialize(new { results });
    }

    private object ExecuteAggregation(AggregateOperation op, AggregationSpec[] aggregations)
    {
        // When the filter names fields the schema cannot resolve, each spec returns null values
        // with a warning and the query is never executed.
        var unresolvedFilterFields = GetUnresolvedFilterFields(op);
        if (unresolvedFilterFields.Length > 0)
        {
            return BuildUnresolvedFilterAggregationResult(op, aggregations, unresolvedFilterFields);
        }

        List<JsonElement> flatItems = null;
        List<FlattenedItem> hierarchicalItems = null;

        // PHASE 1: Gather items with parent context
        if (string.IsNullOrEmpty(op.Level))
        {
            (flatItems, _) = QueryRootItems(op);
        }
        else if (op.RollupBy == null || op.RollupBy.Count == 0)
        {
            // With a level, the root query also fetches the level with no paging so the whole
            // nested data can be flattened.
            var (allRootItems, rootNode) = QueryRootItems(op, true, false);
            if (allRootItems.Count == 0 || rootNode == null)
            {
                flatItems = new List<JsonElement>();
            }
            else
            {
                flatItems = FlattenLevel(rootNode.Value, op.Level);
            }
        }
        else
        {
            // Rollup fields on __root must be fetched with the root items, otherwise
            // FlattenWithRollup cannot read them.
            var (allRootItems, rootNode) = QueryRootItems(op, true, true);
            if (allRootItems.Count == 0 || rootNode == null)
            {
                // No root items found
                hierarchicalItems = new List<FlattenedItem>();
            }
            else
            {
                hierarchicalItems = FlattenWithRollup(rootNode.Value, op.Level, op.RollupBy);
            }
        }


        // Get type name for context
        var typeName = op.Type;

        // Execute aggregations - creates typed nested objects per spec
        var firstObjectOfType = _contextProvider.GetObjectsByType(op.Type).FirstOrDefault();
        var results = new List<object>();
        // Root items are queried in numeric-formatting mode so values stay numbers for the math.
        // The non-numeric mode here then formats results using the first object of the type as
        // context.
        using (_contextProvider.PushNumericFormattingMode(false, firstObjectOfType))
        {
            foreach (var spec in aggregations)
            {
                if (hierarchicalItems != null)
                {
                    results.Add(ProcessHierarchicalAggregation(spec, hierarchicalItems, op.RollupBy));
                }
                else if (flatItems != null)
                {
                    results.Add(ProcessFlatAggregation(spec, flatItems));
                }
            }
        }
        // Determine if results came from selection or whole drawing
        var context = GetAggregationContext(op.Type);

        // Build response with context
        return new
        {
            type = op.Type,
            level = op.Level,
            rollupBy = op.RollupBy,
            results = results,
            meta = new { context = context }
        };
    }

    private object BuildUnresolvedFilterAggregationResult(AggregateOperation op, AggregationSpec[] aggregations, string[] unresolvedFilterFields)
    {
        var results = aggregations.Select(agg => new
        {
            type = agg.Type,
            field = agg.Field,
            groupBy = agg.GroupBy,
            value = (object)null,
            n = (int?)null,
            filterFields = unresolvedFilterFields
        }).ToList();

        return new
        {
            type = op.Type,
            level = op.Level,
            rollupBy = op.RollupBy,
            results = results,
            meta = new
            {
                context = GetAggregationContext(op.Type),
                warning = "unresolved_fields",
                filterFields = unresolvedFilterFields
            }
        };
    }

    private string GetAggregationContext(string type)
    {
        // Check if selection context contains the target type
        var selectionContext = ToolHelper.SelectionContext;
        if (selectionContext != null)
        {
            foreach (var group in selectionContext.Groups)
            {
                // Check for matching or derived type
                if (TypeRegistry.IsTypeOrDerivedFrom(group.Type, type))
                {
                    return "selection";
                }
            }
        }

        return "drawing";
    }

    private string[] GetUnresolvedFilterFields(AggregateOperation op)
    {
        if (string.IsNullOrWhiteSpace(op.Filter))
        {
            return Array.Empty<string>();
        }

        var schema = TypeRegistry.GetSchemaDefinition(op.Type);
        var schemaFields = schema?.Fields;
        if (schemaFields == null || schemaFields.Length == 0)
        {
            return Array.Empty<string>();
        }

        // Only the text left of the first matching operator is taken as the field name. Duplicates
        // are removed ignoring case.
        return ExtractFilterFieldNames(op.Filter)
            .Where(field => IsUnresolvedFilterField(field, schemaFields))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IEnumerable<string> ExtractFilterFieldNames(string filter)
    {
        // Match clauses such as "type = 'X' and handle in ('A', 'B')"
        var clauses = System.Text.RegularExpressions.Regex.Split(filter, @"\s+(?:and|or)\s+", RegexOptions.IgnoreCase);
        // Longer operators come first so ">=" is not split as "=". Because the regex uses a lazy
        // prefix, the operator that occurs earliest is not always the one matched; the list order
        // decides.
        var operators = new[] { ">=", "<=", "!=", "=", ">", "<", "contains", "startswith", "endswith" };

        foreach (var clause in clauses)
        {
            var trimmed = clause.Trim();
            foreach (var op in operators)
            {
                var match = System.Text.RegularExpressions.Regex.Match(
                    trimmed,
                    "^(.+?)\\s*" + System.Text.RegularExpressions.Regex.Escape(op) + "\\s*(.+)$",
                    RegexOptions.IgnoreCase);

                if (!match.Success)
                {
                    continue;
                }

                yield return match.Groups[1].Value.Trim();
                break;
            }
        }
    }

    private static bool IsUnresolvedFilterField(string field, JsonFieldDefinition[] schemaFields)
    {
        if (string.IsNullOrWhiteSpace(field))
        {
            // A blank field name counts as unresolved.
            return true;
        }

        var parts = field.Split('.');
        var baseField = schemaFields.FirstOrDefault(f => string.Equals(f.Name, parts[0], StringComparison.OrdinalIgnoreCase));
        if (baseField == null)
        {
            return true;
        }

        if (parts.Length == 1)
        {
            return false;
        }

        // Object-reference fields allow only .name or .handle. Other structured fields
        // (object{...} or array...) allow any sub-path, and dotted paths on scalar fields are
        // unresolved.
        if (IsObjectReferenceFieldType(baseField.Type))
        {
            return !string.Equals(parts[1], "name", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(parts[1], "handle", StringComparison.OrdinalIgnoreCase);
        }

        return !IsStructuredFieldType(baseField.Type);
    }

    private static bool IsObjectReferenceFieldType(string fieldType)
    {
        return string.Equals(fieldType, "object{name?:string, handle:string}", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsStructuredFieldType(string fieldType)
    {
        return !string.IsNullOrWhiteSpace(fieldType) &&
               (fieldType.StartsWith("object{", StringComparison.OrdinalIgnoreCase) ||
                fieldType.StartsWith("array", StringComparison.OrdinalIgnoreCase));
    }

    private (List<JsonElement> items, JsonElement? rootNode) QueryRootItems(AggregateOperation op,
        bool includeLevel = false, bool includeRollupFields = false)
    {
        // Extract root-level fields needed for grouping/where from aggregations
        var fields = new List<string>();
        
        // Add rollupBy fields for root level
        if (includeRollupFields && op.RollupBy != null && op.RollupBy.ContainsKey("__root"))
        {
            // Rollup fields are listed first; only the first dotted segment of aggregation and
            // groupBy fields is added, since the query requests root fields.
            fields.AddRange(op.RollupBy["__root"]);
        }
        
        if (op.Aggregations != null)
        {
            foreach (var agg in op.Aggregations)
            {
                // Add field if it's a root-level field
                if (!string.IsNullOrEmpty(agg.Field))
                {
                    // Extract base field (before any dots)
                    var baseField = agg.Field.Split('.')[0];
                    if (!fields.Contains(baseField))
                    {
                        fields.Add(baseField);
                    }
                }
                
                // Add groupBy field in case it's needed at root level
                if (!string.IsNullOrEmpty(agg.GroupBy))
                {
                    var baseGroupBy = agg.GroupBy.Split('.')[0];
                    if (!fields.Contains(baseGroupBy))
                    {
                        fields.Add(baseGroupBy);
                    }
                }
            }
        }

        // Query root items with requested fields
        var query = new QueryOperation
        {
            Type = op.Type,
            Filter = op.Filter,
            Fields = fields.ToArray(),
            Skip = 0,
            Take = int.MaxValue
        };
        // If querying a level, request BOTH root items AND level data
        if (includeLevel && !string.IsNullOrEmpty(op.Level))
        {
            query.LevelQueries = new[]
            {
                new LevelQuery
                {
                    Level = op.Level,
                    Skip = 0,
                    Take = int.MaxValue
                }
            };

            // Rollup fields on an ancestor level are requested on that level, so the
            // auto-expanded navigation hop does not drop them.
            if (includeRollupFields && op.RollupBy != null)
            {
                var levelParts = op.Level.Split('.');
                query.LevelQueries = query.LevelQueries.Concat(op.RollupBy
                    .Where(kvp => kvp.Key != "__root")
                    .Select(kvp => new LevelQuery
                    {
                        Level = string.Join(".", levelParts.Take(Array.IndexOf(levelParts, kvp.Key) + 1)),
                        Fields = kvp.Value,
                        Skip = 0,
                        Take = int.MaxValue
                    })).ToArray();
            }
        }

        string resultJson;
        using (_contextProvider.PushNumericFormattingMode(true))
        {
            resultJson = QueryPropertyBags([query]);
        }
        var result = JsonSerializer.Deserialize<JsonElement>(resultJson);
        var itemsContainer = ExtractItems(result);

        if (itemsContainer == null || itemsContainer.Value.GetArrayLength() == 0)
        {
            return (new List<JsonElement>(), null);
        }

        var items = itemsContainer.Value.EnumerateArray().ToList();
        // The whole data array is returned as well as the items, because level navigation
        // enumerates it again.
        return (items, itemsContainer); // Return the results array for level navigation
    }

    private object ProcessFlatAggregation(AggregationSpec agg, List<JsonElement> items)
    {
        var aggType = agg.Type.ToLowerInvariant();

        if (string.IsNullOrEmpty(agg.GroupBy))
        {
            // No grouping - single aggregate
            var rawValue = ComputeAggregateValue(aggType, agg.Field, items);
            var value = FormatAggregateResult(rawValue, aggType, agg.Field);
            // For count, n is the count itself; for other types n is the number of items in scope,
            // including ones with no numeric value.
            var n = aggType == "count" ? (rawValue != null ? (int)rawValue : 0) : items.Count;

            return new
            {
                type = agg.Type,
                field = agg.Field,
                value = value,
                n = n
            };
        }
        else
        {
            // Group by - multiple aggregates
            // Extract base field from potentially dotted groupBy path
            var groupByParts = agg.GroupBy.Split('.');

            var grouped = items
                .GroupBy(item => ExtractGroupingValue(item, groupByParts[0], groupByParts))
                .Select(g => new
                {
                    value = g.Key,
                    rawResult = ComputeAggregateValue(aggType, agg.Field, g.ToList())
                });

            // Apply ordering
            var orderBy = agg.OrderBy?.ToLowerInvariant();
            // Ordering defaults to descending.
            var ascending = agg.Ascending ?? false;

            // Grouping results are dynamic, so ordering compares the raw values at runtime; a null
            // key or null result sorts through the default comparer.
            IEnumerable<dynamic> orderedGroups;
            if (string.IsNullOrEmpty(orderBy))
            {
                orderedGroups = grouped;
            }
            else if (orderBy == aggType)
            {
                // Order by result value
                orderedGroups = ascending
                    ? grouped.OrderBy(g => g.rawResult)
                    : grouped.OrderByDescending(g => g.rawResult);
            }
            else if (orderBy == agg.GroupBy?.ToLowerInvariant() ||
                     (agg.GroupBy != null && string.Equals(orderBy, agg.GroupBy.Split('.')[0],
                         StringComparison.OrdinalIgnoreCase)))
            {
                // Order by key value (groupBy field)
                orderedGroups = ascending
                    ? grouped.OrderBy(g => g.value)
                    : grouped.OrderByDescending(g => g.value);
            }
            else
            {
                // Unknown orderBy field - use default order
                orderedGroups = grouped;
            }

            var orderedList = orderedGroups.ToList();

            // Calculate total of all rawResult values for "n" field
            double total = aggType == "count"
                ? orderedList.Sum(g => (double)g.rawResult)
                : items.Count;

            var values = orderedList.Select(g =>
                new
                {
                    key = g.value,
                    value = FormatAggregateResult(g.rawResult, aggType, agg.Field)
                }
            ).ToList();

            return new
            {
                type = agg.Type,
                field = agg.Field,
                groupBy = agg.GroupBy,
                values = values,
                n = (int)total,
                groupCount = values.Count
            };
        }
    }

    private object ProcessHierarchicalAggregation(AggregationSpec agg, List<FlattenedItem> flattenedItems,
        Dictionary<string, string[]> rollupBy)
    {
        var aggType = agg.Type.ToLowerInvariant();
        var orderBy = agg.OrderBy?.ToLowerInvariant();
        var ascending = agg.Ascending ?? false;

        if (string.IsNullOrEmpty(agg.GroupBy))
        {
            // No grouping but has rollup - subgroups contain aggregates
            var grouped = flattenedItems
                .GroupBy(item => SerializeParentContext(item.ParentContext))
                .Select(g => new
                {
                    rollup = g.First().ParentContext,
                    rawResult = ComputeAggregateValue(aggType, agg.Field, g.Select(fi => fi.Item).ToList())
                });

            // Apply ordering
            IEnumerable<dynamic> orderedGrouped;
            if (string.IsNullOrEmpty(orderBy))
            {
                orderedGrouped = grouped;
            }
            else if (orderBy == aggType)
            {
                // Order by result value
                orderedGrouped = ascending
                    ? grouped.OrderBy(g => g.rawResult)
                    : grouped.OrderByDescending(g => g.rawResult);
            }
            else
            {
                // orderBy specifies a groupBy field - but no groupByfield in this case
                // Fall back to default order (no grouping, so no key to sort by)
                orderedGrouped = grouped;
            }

            var orderedList = orderedGrouped.ToList();
            double totalCount = aggType == "count"
                ? orderedList.Sum(g => (double)g.rawResult)
                : flattenedItems.Count;

            var result = orderedList.Select(g => new
            {
                rollup = g.rollup,
                value = FormatAggregateResult(g.rawResult, aggType, agg.Field)
            }).ToList();

            return new
            {
                type = agg.Type,
                field = agg.Field,
                results = result,
                n = (int)totalCount,
                groupCount = result.Count
            };
        }
        else
        {
            // Both rollup and groupBy
            var groupByParts = agg.GroupBy.Split('.');

            var result = flattenedItems
                .GroupBy(item => SerializeParentContext(item.ParentContext))
                .Select(parentGroup =>
                {
                    // This rescans every item to find the group's context; parentGroup.First()
                    // gives the same value.
                    var rollup = flattenedItems
                        .First(item => SerializeParentContext(item.ParentContext) == parentGroup.Key)
                        .ParentContext;

                    var subgroups = parentGroup
                        .GroupBy(item => ExtractGroupingValue(item.Item, groupByParts[0], groupByParts))
                        .Select(sg =>
                        {
                            var items = sg.Select(fi => fi.Item).ToList();
                            return new
                            {
                                value = sg.Key,
                                rawResult = ComputeAggregateValue(aggType, agg.Field, items)
                            };
                        });

                    // Apply ordering within subgroups
                    IEnumerable<dynamic> orderedSubgroups;
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        orderedSubgroups = subgroups;
                    }
                    else if (orderBy == aggType)
                    {
                        // Order by result value
                        orderedSubgroups = ascending
                            ? subgroups.OrderBy(sg => sg.rawResult)
                            : subgroups.OrderByDescending(sg => sg.rawResult);
                    }
                    else if (orderBy == agg.GroupBy?.ToLowerInvariant() ||
                             (agg.GroupBy != null && string.Equals(orderBy, agg.GroupBy.Split('.')[0],
                                 StringComparison.OrdinalIgnoreCase)))
                    {
                        // Order by key value (groupBy field)
                        orderedSubgroups = ascending
                            ? subgroups.OrderBy(sg => sg.value)
                            : subgroups.OrderByDescending(sg => sg.value);
                    }
                    else
                    {
                        // Unknown orderBy field - use default order
                        orderedSubgroups = subgroups;
                    }

                    var orderedList = orderedSubgroups.ToList();
                    double parentTotal = aggType == "count"
                        ? orderedList.Sum(sg => (double)sg.rawResult)
                        : 0;

                    var values = orderedList.Select(sg =>
                        new
                        {
                            key = sg.value,
                            value = FormatAggregateResult(sg.rawResult, aggType, agg.Field)
                        }
                    ).ToList();

                    return (group: new
                    {
                        rollup = rollup,
                        subgroups = values
                    }, total: parentTotal);
                }).ToList();


            double totalCount = aggType == "count"
                ? result.Sum(g => g.total)
                : flattenedItems.Count;

            // groupCount counts subgroups across all parents, not parents.
            int totalGroupCount = result.Sum(g => g.group.subgroups.Count);

            return new
            {
                type = agg.Type,
                field = agg.Field,
                groupBy = agg.GroupBy,
                values = result.Select(r => r.group).ToList(),
                n = (int)totalCount,
                groupCount = totalGroupCount
            };
        }
    }

    private object ComputeAggregateValue(string aggType, string field, List<JsonElement> items)
    {
        // Handle empty item sets gracefully
        if (items.Count == 0)
        {
            // An empty set yields 0 for count and null for every other type, so callers can tell
            // "no data" from a zero sum.
            return aggType == "count" ? 0 : null;
        }

        switch (aggType)
        {
            case "count":
                return items.Count;

            case "sum":
                // Values that are missing or not numeric are skipped. If none are left the result
                // is null, not 0.
                var sumValues = items.Select(item => ExtractNumericValue(item, field))
                    .Where(v => v.HasValue)
                    .ToList();
                return sumValues.Count > 0 ? sumValues.Sum(v => v.Value) : (object)null;

            case "avg":
                var avgValues = items.Select(item => ExtractNumericValue(item, field))
                    .Where(v => v.HasValue)
                    .ToList();
                return avgValues.Count > 0 ? avgValues.Average(v => v.Value) : (object)null;

            case "min":
                var minValues = items.Select(item => ExtractNumericValue(item, field))
                    .Where(v => v.HasValue)
                    .ToList();
                return minValues.Count > 0 ? minValues.Min(v => v.Value) : (object)null;

            case "max":
                var maxValues = items.Select(item => ExtractNumericValue(item, field))
                    .Where(v => v.HasValue)
                    .ToList();
                return maxValues.Count > 0 ? maxValues.Max(v => v.Value) : (object)null;

            case "minabs":
                var minAbsValues = items.Select(item => ExtractNumericValue(item, field))
                    .Where(v => v.HasValue)
                    .ToList();
                // minabs and maxabs return the absolute value, not the signed original. Example:
                // -7 and 3 give maxabs 7.
                return minAbsValues.Count > 0 ? minAbsValues.Min(v => Math.Abs(v.Value)) : (object)null;

            case "maxabs":
                var maxAbsValues = items.Select(item => ExtractNumericValue(item, field))
                    .Where(v => v.HasValue)
                    .ToList();
                return maxAbsValues.Count > 0 ? maxAbsValues.Max(v => Math.Abs(v.Value)) : (object)null;

            default:
                return null;
        }
    }

    private double? ExtractNumericValue(JsonElement item, string field)
    {
        if (string.IsNullOrEmpty(field))
            return null;

        try
        {
            var parts = field.Split('.');
            var current = item;

            foreach (var part in parts)
            {
                if (!current.TryGetProperty(part, out var next))
                    return null;
                current = next;
            }

            if (current.ValueKind == JsonValueKind.Number)
                return current.GetDouble();

            // Numeric strings are parsed with the current culture, so decimal separators depend on
            // the machine settings.
            if (current.ValueKind == JsonValueKind.String &&
                double.TryParse(current.GetString(), out var d))
                return d;

            return null;
        }
        catch
        {
            return null;
        }
    }
    #region Query Operations

    private JsonElement? ExtractItems(JsonElement queryResult)
    {
        if (queryResult.TryGetProperty("results", out var results) &&
            results.GetArrayLength() > 0)
        {
            var firstResult = results[0];
            if (firstResult.TryGetProperty("data", out var data))
            {
                return data;
            }
        }

        return null;
    }

    private int ExtractTotalCount(JsonElement queryResult)
    {
        if (queryResult.TryGetProperty("results", out var results) &&
            results.GetArrayLength() > 0)
        {
            var firstResult = results[0];
            if (firstResult.TryGetProperty("meta", out var meta) &&
                meta.TryGetProperty("totalCount", out var totalCount))
            {
                // Only the first result entry is read.
                return totalCount.GetInt32();
            }
        }

        return 0;
    }

    private List<JsonElement> FlattenLevel(JsonElement rootItems, string levelPath)
    {
        var flattened = new List<JsonElement>();
        var levelParts = levelPath.Split('.');

        foreach (var rootItem in rootItems.EnumerateArray())
        {
            // Navigate to the target level
            var levelItems = NavigateToLevel(rootItem, levelParts);
            flattened.AddRange(levelItems);
        }

        return flattened;
    }

    private List<FlattenedItem> FlattenWithRollup(JsonElement rootItems, string levelPath,
        Dictionary<string, string[]> rollupBy)
    {
        var flattened = new List<FlattenedItem>();
        var levelParts = levelPath.Split('.');

        foreach (var rootItem in rootItems.EnumerateArray())
        {
            var parentContext = new Dictionary<string, Dictionary<string, string>>();

            // Capture root-level rollup fields
            if (rollupBy.ContainsKey("__root"))
            {
                var rootFields = new Dictionary<string, string>();
                foreach (var field in rollupBy["__root"])
                {
                    // Rollup values are stored as JSON text via ToString, so a number and a string
                    // with the same text group together.
                    if (rootItem.TryGetProperty(field, out var fieldValue))
                    {
                        rootFields[field] = fieldValue.ToString();
                    }
                }

                // A level with none of its rollup fields present adds no entry, so its items group
                // with others that lack them.
                if (rootFields.Count > 0)
                {
                    parentContext["__root"] = rootFields;
                }
            }

            // Navigate down to target level, capturing rollup fields as we go
            var levelItems = NavigateToLevelWithContext(rootItem, levelParts, rollupBy, 0, parentContext);
            flattened.AddRange(levelItems);
        }

        return flattened;
    }

    private List<JsonElement> NavigateToLevel(JsonElement current, string[] levelParts)
    {
        var items = new List<JsonElement>();

        if (levelParts.Length == 0)
        {
            items.Add(current);
            return items;
        }

        var nextLevel = levelParts[0];
        if (current.TryGetProperty(nextLevel, out var levelArray) &&
            levelArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var levelItem in levelArray.EnumerateArray())
            {
                if (levelParts.Length == 1)
                {
                    items.Add(levelItem);
                }
                else
                {
                    var remainingParts = levelParts.Skip(1).ToArray();
                    items.AddRange(NavigateToLevel(levelItem, remainingParts));
                }
            }
        }

        return items;
    }

    private List<FlattenedItem> NavigateToLevelWithContext(JsonElement current, string[] levelParts,
        Dictionary<string, string[]> rollupBy, int levelIndex,
        Dictionary<string, Dictionary<string, string>> parentContext)
    {
        var items = new List<FlattenedItem>();

        if (levelParts.Length == 0)
        {
            items.Add(new FlattenedItem
            {
                Item = current,
                ParentContext = new Dictionary<string, Dictionary<string, string>>(parentContext)
            });
            return items;
        }

        var nextLevel = levelParts[0];
        if (current.TryGetProperty(nextLevel, out var levelArray) &&
            levelArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var levelItem in levelArray.EnumerateArray())
            {
                // Each child gets its own copy of the context so siblings do not see each other's
                // rollup values.
                var currentContext = new Dictionary<string, Dictionary<string, string>>(parentContext);

                // Capture rollup fields from current level
                if (levelParts.Length > 1 && rollupBy.ContainsKey(nextLevel))
                {
                    var levelRollupFields = new Dictionary<string, string>();
                    foreach (var field in rollupBy[nextLevel])
                    {
                        if (levelItem.TryGetProperty(field, out var fieldValue))
                        {
                            levelRollupFields[field] = fieldValue.ToString();
                        }
                    }

                    if (levelRollupFields.Count > 0)
                    {
                        currentContext[nextLevel] = levelRollupFields;
                    }
                }

                if (levelParts.Length == 1)
                {
                    // Reached target level
                    items.Add(new FlattenedItem
                    {
                        Item = levelItem,
                        ParentContext = currentContext
                    });
                }
                else
                {
                    // Continue navigating
                    var remainingParts = levelParts.Skip(1).ToArray();
                    items.AddRange(NavigateToLevelWithContext(levelItem, remainingParts, rollupBy,
                        levelIndex + 1, currentContext));
                }
            }
        }

        return items;
    }

    private string SerializeParentContext(Dictionary<string, Dictionary<string, string>> parentContext)
    {
        var parts = new List<string>();
        // Keys are sorted so equal contexts always serialize to the same string. Example:
        // {__root:{Name=A}} becomes "__root:[Name=A]".
        foreach (var level in parentContext.OrderBy(kvp => kvp.Key))
        {
            var fields = level.Value.OrderBy(kvp => kvp.Key)
                .Select(kvp => $"{kvp.Key}={kvp.Value}");
            parts.Add($"{level.Key}:[{string.Join(",", fields)}]");
        }

        return string.Join("|", parts);
    }

    protected Dictionary<string, int> ComputeGroupedCounts(JsonElement items, string groupByField)
    {
        try
        {
            // Extract the base field name (before any dots) and the nested path
            var groupByParts = groupByField.Split('.');
            var baseField = groupByParts[0];

            return items.EnumerateArray()
                .GroupBy(item => ExtractGroupingValue(item, baseField, groupByParts))
                .ToDictionary(
                    g => g.Key ?? "(null)",
                    g => g.Count()
                );
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error computing grouped counts for field '{groupByField}': {ex.Message}");
            // Any failure is logged and returns null instead of a dictionary.
            return null;
        }
    }

    protected string ExtractGroupingValue(JsonElement item, string baseField, string[] groupByParts)
    {
        try
        {
            if (!item.TryGetProperty(baseField, out var baseValue))
            {
                return null;
            }

            // If there are more parts, navigate into the nested structure
            var currentValue = baseValue;
            for (int i = 1; i < groupByParts.Length; i++)
            {
                var propertyName = groupByParts[i];

                // Navigate into the nested object
                if (currentValue.ValueKind == JsonValueKind.Object &&
                    currentValue.TryGetProperty(propertyName, out var nextValue))
                {
                    currentValue = nextValue;
                }
                else
                {
                    return null;
                }
            }

            // Non-string values return their JSON text, so grouping treats 1 and 1.0 as different
            // keys.
            return currentValue.ValueKind == JsonValueKind.Null ? null : currentValue.ToString();
        }
        catch
        {
            return null;
        }
    }

    private object FormatAggregateResult(object rawResult, string aggType, string field)
    {
        // For count, return as-is (never formatted)
        // For other aggregations, apply context-based formatting like normal properties
        if (aggType == "count" || string.IsNullOrEmpty(field) || !(rawResult is double))
        {
            return rawResult;
        }

        var numericValue = (double)rawResult;

        return _contextProvider.FormatValue(numericValue, field, null, null) ?? rawResult;
    }
    #endregion


    #region fields
    protected readonly ContextProvider _contextProvider;

    [ThreadStatic]
    private static Dictionary<object, Dictionary<string, object>> _hierarchyMap;

    // Track which levels were auto-expanded
    private HashSet<string> _autoExpandedLevels = new HashSet<string>();

    // Databases whose layer usage data has been generated
    private static readonly HashSet<Database> _layerUsageDataGenerated = new HashSet<Database>();
    private static readonly object _layerUsageLock = new object();

    public static bool isNeededAddNotices = false;
    #endregion fields

    #region Constructor

    public PropertyBagService(ContextProvider contextProvider)
    {
        Startup();
        _contextProvider = contextProvider ?? throw new ArgumentNullException(nameof(contextProvider));
    }

    /// <summary>
    /// Initialize the extension registry.
    /// </summary>
    public static void Startup()
    {
        ExtensionRegistry.Startup();
    }
    #endregion

    #region Helper Methods

    /// <summary>
    /// Gets a property value or calls a parameterless method by name.
    /// </summary>
    private object GetPropertyOrMethodValue(object obj, string name)
    {
        var type = obj.GetType();

        // Try property first
        var prop = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (prop != null)
            return prop.GetValue(obj);

        // Try parameterless method with the same name
        var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
        if (method != null && method.GetParameters().Length == 0 && method.ReturnType != typeof(void))
            return method.Invoke(obj, null);

        // Try get method (e.g., GetX)
        var getMethodName = $"Get{char.ToUpper(name[0])}{name.Substring(1)}";
        var getMethod = type.GetMethod(getMethodName, BindingFlags.Public | BindingFlags.Instance);
        if (getMethod != null && getMethod.GetParameters().Length == 0 && getMethod.ReturnType != typeof(void))
            return getMethod.Invoke(obj, null);

        return null;
    }

    /// <summary>
    /// Normalizes a navigation result into an object array.
    /// </summary>
    private object[] NormalizeToObjectArray(object result)
    {
        if (result == null)
            return new object[0];

        // Flatten enumerables (except strings), dropping nulls
        if (result is IEnumerable genericEnumerable && !(result is string))
            return genericEnumerable.Cast<object>().Where(o => o != null).ToArray();

        // Single-element wraps non-collection result
        return new[] { result };
    }

    /// <summary>
    /// Applies Skip and Take paging to an object array.
    /// </summary>
    private object[] ApplyPaging(object[] objects, int skip, int take)
    {
        if (objects == null || objects.Length == 0)
            return new object[0];

        return objects.Skip(skip).Take(take).ToArray();
    }

    /// <summary>
    /// Determines the type of an object by checking it against registered types.
    /// </summary>
    private string DetermineObjectType(object obj, string[] types)
    {
        return TypeRegistry.DetermineObjectType(obj, types);
    }

    /// <summary>
    /// Gets the Handle of an AutoCAD object for stable identification.
    /// </summary>
    private string GetObjectHandle(object obj)
    {
        return _contextProvider.GetObjectHandle(obj);
    }

    /// <summary>
    /// Gets an AutoCAD object by its Handle.
    /// </summary>
    private object GetObjectByHandle(string handle)
    {
        return _contextProvider.GetObjectByHandle(handle);
    }



    /// <summary>
    /// Navigates to a level-specific child property.
    /// </summary>
    private object NavigateToLevelProperty(object parentObj, string propertyName, string fullLevelPath, string rootObjectType)
    {
        // First check if there's a custom resolver for this level
        var schema = Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry.TypeRegistry.GetSchemaDefinition(rootObjectType);
        var levelDef = schema?.Levels?.FirstOrDefault(l => string.Equals(l.Path, fullLevelPath, StringComparison.OrdinalIgnoreCase));

        if (levelDef != null)
        {
            // Use custom resolver if available
            if (levelDef.CustomResolver != null)
            {
                return levelDef.CustomResolver(parentObj);
            }

            // Use effective API name if specified
            if (!string.IsNullOrEmpty(levelDef.EffectiveApiName))
            {
                return GetPropertyOrMethodValue(parentObj, levelDef.EffectiveApiName);
            }
        }

        // Fall back to direct property name
        return GetPropertyOrMethodValue(parentObj, propertyName);
    }

    /// <summary>
    /// Applies schema-aware filtering for hierarchy levels with path support.
    /// </summary>
    private object[] ApplySchemaAwareFilteringForLevel(object[] objects, string filter, string levelPath, string rootObjectType)
    {
        if (string.IsNullOrEmpty(filter) || objects == null || objects.Length == 0)
            return objects ?? new object[0];

        try
        {
            // Create ObjectFilter with the container context and level path
            var objectFilter = new ObjectFilter(filter, rootObjectType, _contextProvider, levelPath);
            return objects.Where(objectFilter.ToPredicate()).ToArray();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error applying level schema-aware filter '{filter}' for level '{levelPath}': {ex.Message}");
            // Filter errors are rethrown as ArgumentException so the caller sees which level's
            // filter failed.
            throw new ArgumentException($"Filter '{filter}' for level '{levelPath}' could not be applied: {ex.Message}", ex);
        }
    }
    /// <summary>
    /// Gets objects by type.
    /// Returns both the paged objects and the total count after filtering.
    /// </summary>
    protected virtual (object[] objects, int totalCount) GetObjectsByTypeWithCount(string type, string filter, int skip, int take, string[] handles = null)
    {
        var allObjects = _contextProvider.GetObjectsByType(type);
        // A selection narrows the objects to the selected ones before filtering and paging.
        if (handles != null)
        {
            var selected = new HashSet<string>(handles);
            allObjects = allObjects.Where(obj => selected.Contains(GetObjectHandle(obj)));
        }

        // Apply filtering to the full set before paging
        if (!string.IsNullOrEmpty(filter))
        {
            // Break deferred execution - collect objects before filtering to avoid stale references
            allObjects = allObjects.ToArray().AsEnumerable();
            allObjects = ApplySchemaAwareFiltering(allObjects.ToArray(), filter, type).AsEnumerable();
        }

        var totalCount = allObjects.Count();
        var pagedObjects = allObjects.Skip(skip).Take(take).ToArray();

        return (pagedObjects, totalCount);
    }



    /// <summary>
    /// Applies filtering to a collection of objects using schema awareness.
    /// </summary>
    private object[] ApplySchemaAwareFiltering(object[] objects, string filter, string objectType)
    {
        if (string.IsNullOrEmpty(filter) || objects == null || objects.Length == 0)
            return objects ?? new object[0];

        try
        {
            var objectFilter = new ObjectFilter(filter, objectType, _contextProvider, null);
            return objects.Where(objectFilter.ToPredicate()).ToArray();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error applying schema-aware filter '{filter}': {ex.Message}");
            throw new ArgumentException($"Filter '{filter}' could not be applied: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// GraphQL-style parent validation - reject child levels whose ancestor levels were not requested
    /// </summary>
    private LevelQuery[] ValidateGraphQLStyleParentRequirements(LevelQuery[] levelQueries)
    {
        if (levelQueries == null || levelQueries.Length == 0)
            return levelQueries;

        var validatedLevels = new List<LevelQuery>();
        var requestedLevelPaths = new HashSet<string>(
            levelQueries.Select(lp => lp.Level),
            StringComparer.OrdinalIgnoreCase
        );

        foreach (var levelQuery in levelQueries)
        {
            var levelParts = levelQuery.Level.Split('.');

            // Check if all ancestor levels are explicitly requested
            bool allAncestorsRequested = true;
            // A level is dropped, with a warning, when any of its ancestor paths is missing.
            // Example: "A.B.C" needs both "A" and "A.B".
            for (int i = 1; i < levelParts.Length; i++) // Start from 1 since level 0 is root
            {
                var ancestorPath = string.Join(".", levelParts.Take(i));
                if (!requestedLevelPaths.Contains(ancestorPath))
                {
                    Console.WriteLine($"Warning: Level '{levelQuery.Level}' requires parent level '{ancestorPath}' to be explicitly requested. Skipping this level.");
                    allAncestorsRequested = false;
                    break;
                }
            }

            if (allAncestorsRequested)
            {
                validatedLevels.Add(levelQuery);
            }
        }

        return validatedLevels.ToArray();
    }

    #endregion

    #region Query Method

    /// <summary>
    /// GenerateUsageData runs at most once per database while the cache holds it; the lock covers
    /// only the generate step, and IsUsed is read outside it.
    /// </summary>
    internal static bool GetLayerUsed(LayerTableRecord layer)
    {
        var db = layer.Database;
        lock (_layerUsageLock)
        {
            if (!_layerUsageDataGenerated.Contains(db))
            {
                var layerTable = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead);
                try
                {
                    layerTable.GenerateUsageData();
                    // The database is recorded only after generation succeeds, so a failed attempt
                    // is retried on the next call.
                    _layerUsageDataGenerated.Add(db);
                }
                finally
                {
                    // The layer table is disposed even if generation throws.
                    layerTable.Dispose();
                }
            }
        }
        return layer.IsUsed;
    }

    private static void ClearLayerUsageCache()
    {
        lock (_layerUsageLock)
        {
            _layerUsageDataGenerated.Clear();
        }
    }

    public string QueryPropertyBags(QueryOperation[] queries)
    {
        try
        {
            // Layer usage data is cached per database only for the length of one query; clearing
            // before and after keeps a query from reading usage computed before edits.
            ClearLayerUsageCache();
            return QueryPropertyBagsImpl(queries);
        }
        finally
        {
            ClearLayerUsageCache();
        }
    }

    private string QueryPropertyBagsImpl(QueryOperation[] queries)
    {
        queries = queries ?? throw new ArgumentNullException(nameof(queries));

        var results = new List<object>();

        for (int queryIndex = 0; queryIndex < queries.Length; queryIndex++)
        {
            var query = queries[queryIndex];

            // Check if we should use selection context
            var selectionContext = ToolHelper.SelectionContext;
            var context = "drawing"; // Default context
            string[] selectionHandles = null;

            if (selectionContext != null)
            {
                // Use selection context if:
                // 1. Handles array specified but empty
                // 2. No handles array specified
                if ((query.Handles == null || query.Handles.Length == 0))
                {
                    var relevantHandles = new List<string>();

                    // Filter selection groups by requested type
                    foreach (var group in selectionContext.Groups)
                    {
                        if (TypeRegistry.IsTypeOrDerivedFrom(group.Type, query.Type))
                        {
                            relevantHandles.AddRange(group.Handles);
                        }
                    }

                    // Only use selection context if we found relevant handles
                    if (relevantHandles.Count > 0)
                    {
                        // The selected handles narrow the type query, so its filter and paging
                        // still apply.
                        selectionHandles = relevantHandles.ToArray();
                        context = "selection";
                    }
                }
            }

            // Execute query and build result
            isNeededAddNotices = false;
            var resultJson = ExecuteQueryOperation(new[] { query.Type }, query.Handles, query.Fields, query.Filter, query.Skip, query.Take, query.LevelQueries, query.RequireNonEmptyLevels, selectionHandles);
            var queryResult = JsonSerializer.Deserialize<JsonElement>(resultJson);


            // Parse the JSON result
            var result = new Dictionary<string, object>
            {
                ["queryIndex"] = queryIndex,
                ["type"] = query.Type,
                ["data"] = queryResult.GetProperty("items"),

                // Preserve all query-specific metadata
                ["meta"] = new Dictionary<string, object>
                {
                    ["totalCount"] = queryResult.GetProperty("totalCount").GetInt32(),
                    ["returnedCount"] = queryResult.TryGetProperty("returnedCount", out var retProp) ? retProp.GetInt32() : 0,
                    ["omittedCount"] = queryResult.TryGetProperty("omittedCount", out var omitProp) ? omitProp.GetInt32() : 0,
                    ["hasMore"] = queryResult.GetProperty("hasMore").GetBoolean(),

                    // Include context info to indicate if this was filtered by selection
                    ["context"] = context
                }
            };

            // A query that failed carries its error, so the caller sees why no data came back.
            if (queryResult.TryGetProperty("error", out var errorProp))
                result["error"] = errorProp.GetString();

            // Only add notices if the flag was set during the query
            if (isNeededAddNotices)
            {
                string notificationText = "Unit formatting is available since Civil 3D 2027.1+. Formatting is not available on current C3D version, numeric values are returned as raw numeric without units.";
                ((Dictionary<string, object>)result["meta"])["notices"] = new[] { notificationText };
                isNeededAddNotices = false;
            }

            var omittedCount = (int)((Dictionary<string, object>)result["meta"])["omittedCount"];
            if (omittedCount > 0)
            {
                ((Dictionary<string, object>)result["meta"])["hint"] = $"{omittedCount} objects were omitted because required levels were empty.";
            }

            results.Add(result);
        }

        return JsonSerializer.Serialize(new { results = results });
    }

    /// <summary>
    /// Executes a type-specific query operation and returns user-facing results
    /// </summary>
    private string ExecuteQueryOperation(string[] types, string[] handles = null,
                                        string[] fields = null, string rootFilter = null,
                                        int skip = 0, int take = 200, LevelQuery[] levelQueries = null, bool requireNonEmptyLevels = false, string[] selectionHandles = null)
    {
        try
        {
            // Reset hierarchy map for new query
            _hierarchyMap = null;

            types = types ?? throw new ArgumentNullException(nameof(types));

            // Handle skip/take separately - skip are for paging items not depth levels
            (skip, take) = NormalizeSkipTake(skip, take);

            levelQueries = levelQueries ?? Array.Empty<LevelQuery>();

            // Execute queries and build JSON directly
            var allItems = new List<JsonElement>();
            int totalCount = 0;
            int omittedCount = 0;

            // Process based on ID availability
            if (handles != null && handles.Length > 0)
            {
                // Approach 1: Object IDs provided - process those directly
                var (items, totalFromIds, emptyLevelCount) = QueryByHandles(types, handles, fields, levelQueries, requireNonEmptyLevels);
                allItems.AddRange(items);
                totalCount = totalFromIds;
                omittedCount = emptyLevelCount;
            }
            else
            {
                // Approach 2: No object IDs - query by type with filtering
                foreach (var type in types)
                {
                    var (items, typeTotalCount, emptyLevelCount) = QueryObjectsByType(type, fields, rootFilter, skip, take, levelQueries, requireNonEmptyLevels, selectionHandles);
                    allItems.AddRange(items);
                    totalCount += typeTotalCount;
                    omittedCount += emptyLevelCount;
                }
            }

            var returnedCount = allItems.Count;
            var filteredOutCount = omittedCount;
            // Paging only applies to type queries. With handles every listed object is returned,
            // so hasMore is always false. Example: totalCount 500, skip 100, 200 returned, 0
            // omitted gives 500 > 300, so hasMore is true.
            var hasMore = handles == null || handles.Length == 0 ? totalCount > (skip + returnedCount + filteredOutCount) : false;

            var result = new Dictionary<string, object>
            {
                ["items"] = allItems.ToArray(),
                ["totalCount"] = totalCount,
                ["returnedCount"] = returnedCount,
                ["omittedCount"] = omittedCount,
                ["hasMore"] = hasMore,
                ["skip"] = skip
            };

            // Only include filteredOut count if requireNonEmptyLevels was used
            if (filteredOutCount > 0 && requireNonEmptyLevels)
            {
                result["filteredOut"] = filteredOutCount;
            }

            return JsonSerializer.Serialize(result);
        }
        catch (Exception ex)
        {
            // Return error information as JSON
            return JsonSerializer.Serialize(new
            {
                error = ex.Message,
                errorType = "PropertyBagQueryError",
                items = new object[0],
                totalCount = 0,
                hasMore = false
            });
        }
    }

    /// <summary>
    /// Query objects by type
    /// </summary>
    private (JsonElement[] items, int totalCount, int filteredOutCount) QueryObjectsByType(string type, string[] fields, string rootFilter,
                                                int skip, int take, LevelQuery[] levelQueries, bool requireNonEmptyLevels = false, string[] selectionHandles = null)
    {
        var (rawObjects, totalCount) = GetObjectsByTypeWithCount(type, rootFilter, skip, take, selectionHandles);

        var items = new List<JsonElement>();
        int filteredOutCount = 0;

        // Process each object but don't dispose anything - preserve natives
        foreach (var obj in rawObjects)
        {
            try
            {
                var resultForObject = BuildQueryResult(obj, fields, levelQueries, type, requireNonEmptyLevels);

                if (resultForObject != null)
                {
                    items.Add(resultForObject.Value);
                }
                else
                {
                    filteredOutCount++;
                }
            }
            catch (Exception ex)
            {
                // Add error information for this object
                var errorItem = JsonSerializer.SerializeToElement(new
                {
                    error = $"Error processing object {GetObjectHandle(obj)}: {ex.Message}",
                    handle = GetObjectHandle(obj),
                    type = type
                });
                items.Add(errorItem);
            }
        }

        return (items.ToArray(), totalCount, filteredOutCount);
    }

    /// <summary>
    /// Build the final JSON result for a single object.
    /// Returns null if requireNonEmptyLevels is true and no nested levels have data
    /// </summary>
    private JsonElement? BuildQueryResult(object rootObj, string[] fields, LevelQuery[] levelQueries,
                                      string objectType, bool requireNonEmptyLevels = false)
    {
        // Resolve hierarchy
        var resolvedHierarchy = ResolveObjectHierarchy(rootObj, levelQueries, objectType);

        // Extract fields and build JSON
        var jsonData = ExtractFieldsAndBuildJson(resolvedHierarchy, fields, levelQueries, objectType);

        // Check if we should exclude this object based on nested level data
        if(requireNonEmptyLevels)
            if (ShouldExcludeParentWithoutMatchingChildren(jsonData, levelQueries))
            {
                return null; // This object will be filtered out
            }

        // Serialize to JsonElement
        return JsonSerializer.SerializeToElement(jsonData);
    }

    /// <summary>
    /// Resolves the requested object hierarchy and builds the JSON structure.
    /// </summary>
    private object ResolveObjectHierarchy(object rootObj, LevelQuery[] levelQueries, string objectType)
    { // Handle root only case
        if (levelQueries == null || levelQueries.Length == 0)
            return rootObj;

        // Auto-expand nested levels and group them by depth
        var levelsByDepth = AutoExpandNestedLevels(levelQueries, objectType)
            .GroupBy(lp => lp.Level.Count(c => c == '.'))
            .OrderBy(g => g.Key)
            .ToArray();

        // Flatten the auto-expanded levels before validation
        var flattenedLevels = levelsByDepth
            .SelectMany(g => g)
            .ToArray();

        // Run GraphQL-style parent validation AFTER auto-expansion
        var validatedLevels = ValidateGraphQLStyleParentRequirements(flattenedLevels);

        if (validatedLevels.Length == 0)
            return rootObj;

        // Re-group the validated levels
        levelsByDepth = validatedLevels
            .GroupBy(lp => lp.Level.Count(c => c == '.'))
            .OrderBy(g => g.Key)
            .ToArray();

        // Initialize root collection
        var currentObjectsByPath = new Dictionary<string, object[]>
        {
            [""] = new[] { rootObj }  // Root path = empty string
        };

        // Process each depth level sequentially
        foreach (var depthLevel in levelsByDepth)
        {
            var depth = depthLevel.Key;
            var depthLevelQueries = depthLevel.ToArray();

            // Navigate and filter at this depth level
            currentObjectsByPath = ProcessDepthLevelPhase1(currentObjectsByPath, depthLevelQueries, objectType);
        }

        // Return the root object (children are stored in the hierarchy map during navigation)
        return rootObj;
    }

    /// <summary>
    /// Auto-expands nested level paths by creating implicit parent level queries.
    /// E.g., ["Parcels.Samples"] becomes ["Parcels", "Parcels.Samples"]
    /// </summary>
    private LevelQuery[] AutoExpandNestedLevels(LevelQuery[] levelQueries, string objectType)
    {
        if (levelQueries == null || levelQueries.Length == 0)
            return levelQueries;

        var expandedLevels = new List<LevelQuery>();
        var explicitLevelPaths = new HashSet<string>(
            levelQueries.Select(lp => lp.Level),
            StringComparer.OrdinalIgnoreCase
        );

        // Clear previous tracking
        _autoExpandedLevels.Clear();

        // Add all explicit level queries
        expandedLevels.AddRange(levelQueries);

        // Track which levels need auto-expansion
        foreach (var levelQuery in levelQueries)
        {
            var pathParts = levelQuery.Level.Split('.');

            // Check each ancestor path
            if (pathParts.Length > 1)
            {
                for (int i = 1; i < pathParts.Length; i++)
                {
                    var ancestorPath = string.Join(".", pathParts.Take(i));

                    if (!explicitLevelPaths.Contains(ancestorPath))
                    {
                        // Create an auto-expanded LevelQuery with empty fields
                        var ancestorLevelQuery = new LevelQuery
                        {
                            Level = ancestorPath,
                            Fields = new string[0],
                            Skip = 0,
                            Take = 200,
                            Filter = null
                        };

                        expandedLevels.Add(ancestorLevelQuery);
                        explicitLevelPaths.Add(ancestorPath); // Prevent duplicates
                        _autoExpandedLevels.Add(ancestorPath); // Track for validation
                    }
                }
            }
        }

        return expandedLevels.ToArray();
    }

    /// <summary>
    /// Phase 1: Navigate and filter at a specific depth level.
    /// Processes all LevelQuerys at the current depth, populating the object collection for the next level.
    /// </summary>
    private Dictionary<string, object[]> ProcessDepthLevelPhase1(Dictionary<string, object[]> currentObjectsByPath,
                                                                      LevelQuery[] depthLevelQueries, string rootObjectType)
    {
        var nextObjectsByPath = new Dictionary<string, object[]>();

        // Process each LevelQuery at this depth
        foreach (var levelQuery in depthLevelQueries)
        {
            // Find parent path using dot notation (empty for root level)
            var pathParts = levelQuery.Level.Split('.');
            var parentPath = pathParts.Length > 1
                ? string.Join(".", pathParts.Take(pathParts.Length - 1))
                : "";
            var currentLevelName = pathParts.Last();

            // Get parent objects from the collection
            if (currentObjectsByPath.TryGetValue(parentPath, out var parentObjects))
            {
                var filteredChildObjects = new List<object>();

                // Navigate from each parent to get its children for this level
                foreach (var parentObj in parentObjects)
                {
                    try
                    {
                        var childCollection = NavigateToLevelProperty(parentObj, currentLevelName, levelQuery.Level, rootObjectType);
                        if (childCollection != null)
                        {
                            // Normalize navigation result before paging
                            var normalized = NormalizeToObjectArray(childCollection);

                            // Get all child objects first (before paging)
                            var allChildObjects = normalized;

                            // Apply filtering before paging (important for collections)
                            var filteredContainerObjects = ApplySchemaAwareFilteringForLevel(allChildObjects, levelQuery.Filter, levelQuery.Level, rootObjectType);

                            // Apply paging after filtering
                            var pagedChildObjects = ApplyPaging(filteredContainerObjects, levelQuery.Skip, levelQuery.Take);

                            // Store child collections privately for use during extraction
                            StoreNativeChildrenInParent(parentObj, currentLevelName, pagedChildObjects, levelQuery, filteredContainerObjects.Length);

                            filteredChildObjects.AddRange(pagedChildObjects);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log for debugging but don't fail the entire operation
                        Console.WriteLine($"Error processing level '{levelQuery.Level}': {ex.Message}");
                    }
                }

                // Store the filtered child objects for the next level
                if (filteredChildObjects.Count > 0)
                {
                    // A level with no children adds no key, so deeper levels under it find no
                    // parents and are skipped.
                    nextObjectsByPath[levelQuery.Level] = filteredChildObjects.ToArray();
                }
            }
        }

        // Return the objects for the next level
        return nextObjectsByPath;
    }

    /// <summary>
    /// Checks if a parent should be excluded based on empty child data.
    /// If no levels have non-empty arrays, return true to exclude this parent.
    /// </summary>
    private bool ShouldExcludeParentWithoutMatchingChildren(Dictionary<string, object> jsonData, LevelQuery[] levelQueries)
    {
        // No requirements if no level queries - preserve existing behavior
        if (levelQueries == null || levelQueries.Length == 0)
            return false;

        var hasAnyRequestedLevelData = false;

        foreach (var levelQuery in levelQueries)
        {
            // Skip checking auto-expanded levels - they're just for navigation
            if (_autoExpandedLevels.Contains(levelQuery.Level))
                continue;

            var levelParts = levelQuery.Level.Split('.');
            if (CheckNestedLevelHasData(jsonData, levelParts, 0))
            {
                hasAnyRequestedLevelData = true;
                break;
            }
        }

        return !hasAnyRequestedLevelData;
    }

    private bool CheckNestedLevelHasData(Dictionary<string, object> currentData, string[] levelParts, int currentIndex)
    {
        if (currentIndex >= levelParts.Length)
            return false;

        var currentLevel = levelParts[currentIndex];

        // Check if the level property exists and has data
        if (!currentData.TryGetValue(currentLevel, out var levelValue))
            return false;

        // If this is the final level in the path, check if it has data
        if (currentIndex == levelParts.Length - 1)
        {
            // Only a non-empty object[] counts as data.
            return levelValue is object[] arr && arr.Length > 0;
        }

        // If this is not the final level, recursively check child levels
        if (levelValue is object[] childArray)
        {
            foreach (var childItem in childArray)
            {
                if (childItem is Dictionary<string, object> childDict)
                {
                    if (CheckNestedLevelHasData(childDict, levelParts, currentIndex + 1))
                    {
                        return true; // Found data in a child level
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// PASS 2: Extract fields and build final JSON structure
    ///
    /// Processes the resolved hierarchy to build JSON with:
    /// 1. Root object properties (based on root field whitelist)
    /// 2. Level-specific properties (based on level LevelQuery whitelists)
    /// 3. Hierarchical relationships preserved
    /// </summary>
    private Dictionary<string, object> ExtractFieldsAndBuildJson(object resolvedHierarchy,
        string[] fields, LevelQuery[] levelQueries, string objectType)
    {
        // Extract root properties
        var result = ExtractRootProperties(resolvedHierarchy, fields, objectType);

        // Extract hierarchical level data recursively
        var rootDB = resolvedHierarchy as DBObject;
        ExtractHierarchicalData(result, resolvedHierarchy, objectType, rootDB);

        return result;
    }

    /// <summary>
    /// Extract fields from child objects using native objects stored during navigation.
    /// </summary>
    private object[] ExtractFieldsFromChildObjects(object[] childObjects, LevelQuery levelQuery, string objectType, object parentForCivilFormatting)
    {
        if (childObjects == null || childObjects.Length == 0)
            return new object[0];

        var resultList = new List<object>();

        // Get the field LevelQuery for this level
        var effectiveProperties = GetEffectivePropertiesForLevel(levelQuery, objectType);

        foreach (var childObj in childObjects)
        {
            if (childObj != null)
            {
                var actualObj = childObj;

                // Create result and store native object for recursion
                var resultItem = new Dictionary<string, object>();
                // The native object is kept temporarily for recursion and removed before
                // serialisation.
                resultItem["__nativeObject"] = actualObj;

                ExtractWhitelistedProperties(actualObj, resultItem, effectiveProperties, parentForCivilFormatting);
                resultList.Add(resultItem);
            }
        }

        return resultList.ToArray();
    }

    /// <summary>
    /// Helper function to create ResolvedProperty for discriminator field
    /// </summary>
    private ResolvedProperty GetDiscriminatorResolvedProperty(string discriminatorField, JsonFieldDefinition[] fields)
    {
        if (string.IsNullOrEmpty(discriminatorField))
            return null;

        // Try to find discriminator field in provided fields
        if (fields != null)
        {
            var discriminatorFieldDef = fields.FirstOrDefault(f =>
                string.Equals(f.Name, discriminatorField, StringComparison.OrdinalIgnoreCase));

            if (discriminatorFieldDef != null)
            {
                return new ResolvedProperty
                {
                    FieldName = discriminatorFieldDef.Name,
                    EffectiveApiName = discriminatorFieldDef.EffectiveApiName,
                    CustomResolver = discriminatorFieldDef.CustomResolver
                };
            }
        }

        // Fallback: create directly from discriminator field name
        return new ResolvedProperty
        {
            FieldName = discriminatorField,
            EffectiveApiName = discriminatorField,
            CustomResolver = null
        };
    }

    private ResolvedProperty[] GetEffectivePropertiesForLevel(LevelQuery levelQuery, string objectType)
    {
        if (string.IsNullOrEmpty(objectType))
            return new ResolvedProperty[0];

        var schema = TypeRegistry.GetSchemaDefinition(objectType);
        if (schema == null)
            return new ResolvedProperty[0];

        // Check if user provided explicit whitelist
        if (levelQuery?.Fields != null && levelQuery.Fields.Length > 0)
        {
            var resolved = new List<ResolvedProperty>();

            // Used for conditional LevelQuery handling
            JsonFieldDefinition[] effectiveFields = null;
            JsonLevelDefinition resolvedLevelDef = null;

            if (levelQuery != null)
            {
                resolvedLevelDef = schema.Levels?.FirstOrDefault(l =>
                    string.Equals(l.Path, levelQuery.Level, StringComparison.OrdinalIgnoreCase));
                effectiveFields = resolvedLevelDef?.Fields;
            }

            // Fallback to root fields if level-specific lookup fails
            effectiveFields = effectiveFields ?? schema.Fields ?? Array.Empty<JsonFieldDefinition>();

            // Create discriminator ResolvedProperty for conditional handling
            var discriminatorResolvedProperty = GetDiscriminatorResolvedProperty(resolvedLevelDef?.DiscriminatorField, effectiveFields);


            foreach (var userField in levelQuery.Fields)
            {
                var fieldDef = effectiveFields.FirstOrDefault(sf =>
                    string.Equals(sf.Name, userField, StringComparison.OrdinalIgnoreCase));

                if (fieldDef != null)
                {
                    resolved.Add(new ResolvedProperty
                    {
                        FieldName = fieldDef.Name,
                        EffectiveApiName = fieldDef.EffectiveApiName,
                        CustomResolver = fieldDef.CustomResolver,
                        DiscriminatorField = resolvedLevelDef?.DiscriminatorField,
                        ConditionalFields = resolvedLevelDef?.ConditionalFields,
                        DiscriminatorResolvedProperty = discriminatorResolvedProperty
                    });
                }
            }

            return resolved.ToArray();
        }

        // Empty fields on an auto-expanded navigation-only hop returns no scalar fields.
        // Explicit empty fields fall through to the declared-fields path below.
        if (levelQuery != null && _autoExpandedLevels.Contains(levelQuery.Level))
            return Array.Empty<ResolvedProperty>();

        // Levels use their own discriminator/conditional config
        {
        // No user whitelist - use schema fields from the target level (if defined)
        JsonLevelDefinition levelDef = null;
        if (levelQuery != null)
        {
            levelDef = schema.Levels?.FirstOrDefault(l =>
                string.Equals(l.Path, levelQuery.Level, StringComparison.OrdinalIgnoreCase));
        }

        var schemaFields = levelDef?.Fields ?? Array.Empty<JsonFieldDefinition>();
        var discriminatorResolvedProperty = GetDiscriminatorResolvedProperty(levelDef?.DiscriminatorField, schemaFields);

        return schemaFields.Select(f => new ResolvedProperty
        {
            FieldName = f.Name,
            EffectiveApiName = f.EffectiveApiName,
            CustomResolver = f.CustomResolver,
            DiscriminatorField = levelDef?.DiscriminatorField,
            ConditionalFields = levelDef?.ConditionalFields,
            DiscriminatorResolvedProperty = discriminatorResolvedProperty
        }).ToArray();
        }
    }

    /// <summary>
    /// Stores child collections for the parent object for later use during recursive extraction.
    /// This preserves native objects without premature disposal during navigation.
    /// </summary>
    private void StoreNativeChildrenInParent(object parentObj, string levelName, object[] children, LevelQuery levelQuery, int totalCount)
    {
        // Use thread-static dictionary to store native objects without polluting DTO
        if (_hierarchyMap == null)
        {
            _hierarchyMap = new Dictionary<object, Dictionary<string, object>>();
        }

        if (!_hierarchyMap.TryGetValue(parentObj, out var nestedLevelList))
        {
            nestedLevelList = new Dictionary<string, object>();
            _hierarchyMap[parentObj] = nestedLevelList;
        }

        var nativeContainer = new Dictionary<string, object>
        {
            ["children"] = children,
            ["levelQuery"] = levelQuery,
            ["totalCount"] = totalCount
        };
        // Level entries use the key "__name__" so they can be told apart from plain properties
        // during extraction.
        nestedLevelList[$"__{levelName}__"] = nativeContainer;
    }

    /// <summary>
    /// Recursively extract hierarchical data from resolved native objects.
    /// Uses the hierarchy map to access native objects that were stored during navigation.
    /// </summary>
    private void ExtractHierarchicalData(Dictionary<string, object> jsonData, object rootObj, string objectType, DBObject civilFormattingContext)
    {
        // Container for formatting — inherit from parent if this isn't root
        var parentForFormatting = civilFormattingContext ?? (rootObj as DBObject);

        // Check if this root object has stored navigation data
        if (_hierarchyMap != null && _hierarchyMap.TryGetValue(rootObj, out var nestedLevelList))
        {
            foreach (var kvp in nestedLevelList)
            {
                if (kvp.Key.StartsWith("__") && kvp.Key.EndsWith("__"))
                {
                    // Extract level name and navigation data
                    var levelName = kvp.Key.Substring(2, kvp.Key.Length - 4); // Remove __ prefix and __ suffix
                    var nativeContainer = (Dictionary<string, object>)kvp.Value;
                    var levelItems = (object[])nativeContainer["children"];
                    var levelQuery = (LevelQuery)nativeContainer["levelQuery"];
                    var totalCountValue = (int)nativeContainer["totalCount"];

                    // Extract properties from level items using LevelQuery
                    var levelData = ExtractFieldsFromChildObjects(levelItems, levelQuery, objectType, parentForFormatting ?? rootObj);

                    // Recursively extract nested levels for each level item that has navigation data
                    foreach (var levelLineItem in levelData)
                    {
                        if (levelLineItem is Dictionary<string, object> levelLineDict &&
                            levelLineDict.TryGetValue("__nativeObject", out var nativeObj))
                        {
                            // The root object remains the formatting context for every nested
                            // level; a child is used only when there is no root DBObject.
                            var childContext = parentForFormatting ?? nativeObj as DBObject;
                            ExtractHierarchicalData(levelLineDict, nativeObj, objectType, childContext);
                            // Always remove native object reference to prevent serialization errors
                            levelLineDict.Remove("__nativeObject");
                        }
                    }

                    // Store the array of level items
                    jsonData[levelName] = levelData;

                    // Add metadata
                    var metaLevelName = levelName + "Meta";
                    // Calculate hasMore based on total count after filtering
                    var hasMoreLevelItems = totalCountValue > (levelQuery.Skip + levelData.Length);
                    jsonData[metaLevelName] = new
                    {
                        totalCount = totalCountValue,
                        returnedCount = levelData.Length,
                        hasMore = hasMoreLevelItems,
                        skip = levelQuery.Skip,
                        take = levelQuery.Take,
                        filter = levelQuery.Filter
                    };
                }
                else
                {
                    // Regular root property
                    jsonData[kvp.Key] = kvp.Value;
                }
            }
        }
    }

    /// <summary>
    /// Extracts root-level properties based on whitelist
    /// </summary>
    private Dictionary<string, object> ExtractRootProperties(object obj,
        string[] propertyWhitelist = null, string objectType = null)
    {
        var result = new Dictionary<string, object>();

        if (string.IsNullOrEmpty(objectType))
        {
            throw new InvalidOperationException($"ObjectType is required for property extraction. Object: {obj?.GetType()?.Name ?? "null"}");
        }

        // Get the effective whitelist (either provided or default) and resolve properties
        var resolvedProperties = GetEffectivePropertyWhitelist(propertyWhitelist, objectType);

        if (resolvedProperties != null && resolvedProperties.Length > 0)
        {
            ExtractWhitelistedProperties(obj, result, resolvedProperties, null);
        }

        return result;
    }

    /// <summary>
    /// Property extraction with transparent number formatting
    ///
    /// - Uses parent context for formatting (not the object itself)
    /// - Applies conditional field logic based on the discriminator
    /// </summary>
    private void ExtractWhitelistedProperties(object obj, Dictionary<string, object> properties,
        ResolvedProperty[] resolvedProperties, object parentForCivilFormatting)
    {
        var conditionalContext = GetConditionalContext(resolvedProperties);

        if (conditionalContext != null)
        {
            // Determine if discriminator was already requested by user
            var discriminatorAlreadyRequested = resolvedProperties.Any(p =>
                string.Equals(p.FieldName, conditionalContext.DiscriminatorField, StringComparison.OrdinalIgnoreCase));

            // If the discriminator was not requested it is read anyway to decide which conditional
            // fields apply, then removed.
            conditionalContext.DiscriminatorWasManuallyAdded = !discriminatorAlreadyRequested;

            // If need to add discriminator for inference
            if (conditionalContext.DiscriminatorWasManuallyAdded && conditionalContext.DiscriminatorResolvedProperty != null)
            {
                var discriminatorValue = ExtractSingleProperty(
                    obj,
                    conditionalContext.DiscriminatorResolvedProperty.FieldName,
                    conditionalContext.DiscriminatorResolvedProperty.EffectiveApiName,
                    conditionalContext.DiscriminatorResolvedProperty.CustomResolver,
                    parentForCivilFormatting);

                properties[conditionalContext.DiscriminatorField] = discriminatorValue;
            }
        }

        // Extract all requested properties
        foreach (var prop in resolvedProperties)
        {
            var finalValue = ExtractSingleProperty(
                obj,
                prop.FieldName,
                prop.EffectiveApiName,
                prop.CustomResolver,
                parentForCivilFormatting);

            properties[prop.FieldName] = finalValue;
        }

        // Apply conditional logic - remove fields based on discriminator
        RemoveInapplicableConditionalFields(properties, conditionalContext);
    }

    /// <summary>
    /// Extracts a single property value from an AutoCAD object.
    /// Handles custom resolvers, nested property names and formatting.
    /// </summary>
    private object ExtractSingleProperty(object obj, string fieldName, string apiName,
        Func<object, object> customResolver, object parentForCivilFormatting = null)
    {
        object finalValue = null;
        try
        {
            // Get the property value
            if (customResolver != null)
            {
                finalValue = customResolver(obj);
            }
            else
            {
                finalValue = ObjectFilter.ExtractPropertyValue(obj, apiName);
            }

            if (finalValue != null)
            {
                // For nested properties (Location.X), format the BASE object with BASE field name
                // Then extract the nested property from the formatted result
                string baseFieldName = fieldName.Contains('.') ? fieldName.Split('.')[0] : fieldName;
                finalValue = _contextProvider.FormatValue(finalValue, baseFieldName, obj, parentForCivilFormatting);
            }

            // After formatting the base object, extract the nested property if needed
            if (finalValue != null && fieldName.Contains('.'))
            {
                // Navigate to the nested property (e.g., Location → Location.X)
                var fieldParts = fieldName.Split('.');
                var nestedFieldName = string.Join(".", fieldParts.Skip(1));
                finalValue = ObjectFilter.ExtractPropertyValue(finalValue, nestedFieldName);
            }
        }
        catch (Exception ex)
        {
            // Property not available on this object instance - log and skip
            Console.WriteLine($"Failed to extract property '{fieldName}' from {obj?.GetType()?.Name}: {ex.Message}");
            finalValue = null;
        }

        return finalValue;
    }

    /// <summary>
    /// Analyzes resolved properties to extract conditional logic context.
    /// Returns null if no conditional logic is present.
    /// </summary>
    private ConditionalFieldContext GetConditionalContext(ResolvedProperty[] resolvedProperties)
    {
        // Conditional settings are taken from the first property only; all properties are built
        // from the same schema or level, so they share them.
        var firstProperty = resolvedProperties.FirstOrDefault();
        if (string.IsNullOrEmpty(firstProperty?.DiscriminatorField) ||
            firstProperty.ConditionalFields == null)
        {
            return null;
        }

        var context = new ConditionalFieldContext
        {
            DiscriminatorField = firstProperty.DiscriminatorField,
            ConditionalFields = firstProperty.ConditionalFields,
            DiscriminatorResolvedProperty = firstProperty.DiscriminatorResolvedProperty
        };

        // Return null if no conditional fields defined
        return context.HasConditionalFields ? context : null;
    }

    /// <summary>
    /// Removes conditional fields that don't apply based on the discriminator value.
    /// </summary>
    private void RemoveInapplicableConditionalFields(Dictionary<string, object> properties,
        ConditionalFieldContext context)
    {
        if (context == null)
            return;

        // Get the actual discriminator value
        var discriminatorValue = properties.TryGetValue(context.DiscriminatorField, out var discVal) ?
            discVal?.ToString() : null;

        // Find which fields are allowed for this discriminator value
        var allowedFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(discriminatorValue) &&
            context.ConditionalFields.TryGetValue(discriminatorValue, out var fieldsForValue))
        {
            foreach (var field in fieldsForValue)
            {
                allowedFieldNames.Add(field);
            }
        }

        // Collect all possible conditional field names
        var allConditionalFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fieldList in context.ConditionalFields.Values)
        {
            foreach (var field in fieldList)
            {
                allConditionalFieldNames.Add(field);
            }
        }

        // Remove inapplicable conditional fields
        var fieldsToRemove = new List<string>();

        foreach (var kvp in properties.ToArray())
        {
            var fieldName = kvp.Key;

            if (string.Equals(fieldName, context.DiscriminatorField, StringComparison.OrdinalIgnoreCase))
            {
                // Discriminator field: remove only if manually added
                if (context.DiscriminatorWasManuallyAdded)
                {
                    fieldsToRemove.Add(fieldName);
                }
            }
            else if (allConditionalFieldNames.Contains(fieldName))
            {
                // Conditional field: remove if it doesn't apply to current discriminator value
                if (!allowedFieldNames.Contains(fieldName))
                {
                    fieldsToRemove.Add(fieldName);
                }
            }
        }

        // Execute removals
        foreach (var fieldName in fieldsToRemove)
        {
            properties.Remove(fieldName);
        }
    }

    /// <summary>
    /// Context information for conditional field processing.
    /// </summary>
    private class ConditionalFieldContext
    {
        public string DiscriminatorField { get; set; }
        public Dictionary<string, List<string>> ConditionalFields { get; set; }
        public ResolvedProperty DiscriminatorResolvedProperty { get; set; }
        public bool DiscriminatorWasManuallyAdded { get; set; }

        public bool HasConditionalFields =>
            !string.IsNullOrEmpty(DiscriminatorField) &&
            ConditionalFields != null &&
            ConditionalFields.Count > 0;
    }

    /// <summary>
    /// Gets the effective property whitelist for a type, defaulting to all schema fields if none specified
    /// </summary>
    private ResolvedProperty[] GetEffectivePropertyWhitelist(string[] userWhitelist, string objectType)
    {
        var schema = TypeRegistry.GetSchemaDefinition(objectType);
        var effectiveFields = schema?.Fields;

        if (effectiveFields == null || effectiveFields.Length == 0)
            return new ResolvedProperty[0]; // No fields defined

        var discriminatorResolvedProperty = GetDiscriminatorResolvedProperty(schema.DiscriminatorField, effectiveFields);

        if (userWhitelist != null)
        {
            // Empty array returns all schema fields
            if (userWhitelist.Length == 0)
            {
                return effectiveFields.Select(f => new ResolvedProperty
                {
                    FieldName = f.Name,
                    EffectiveApiName = f.EffectiveApiName,
                    CustomResolver = f.CustomResolver,
                    DiscriminatorField = schema.DiscriminatorField,
                    ConditionalFields = schema.ConditionalFields,
                    DiscriminatorResolvedProperty = discriminatorResolvedProperty
                }).ToArray();
            }

            // Process user whitelist and resolve against schema
            var resolved = new List<ResolvedProperty>();
            foreach (var userField in userWhitelist)
            {
                // Check if this is a nested property (contains dot)
                if (userField.Contains('.'))
                {
                    // Try to resolve the base part of the nested property
                    var basePart = userField.Split('.')[0];
                    var baseFieldDef = effectiveFields.FirstOrDefault(sf =>
                        string.Equals(sf.Name, basePart, StringComparison.OrdinalIgnoreCase));

                    if (baseFieldDef != null)
                    {
                        // Create ResolvedProperty for the nested property (e.g., Location.X)
                        resolved.Add(new ResolvedProperty
                        {
                            FieldName = userField, // Keep original nested name
                            EffectiveApiName = baseFieldDef.EffectiveApiName, // Base API name
                            CustomResolver = baseFieldDef.CustomResolver,
                            DiscriminatorField = schema.DiscriminatorField,
                            ConditionalFields = schema.ConditionalFields,
                            DiscriminatorResolvedProperty = discriminatorResolvedProperty
                        });
                        continue; // Skip to processing next user field
                    }
                }

                // Regular property lookup
                var fieldDef = effectiveFields.FirstOrDefault(sf =>
                    string.Equals(sf.Name, userField, StringComparison.OrdinalIgnoreCase));

                if (fieldDef != null)
                {
                    resolved.Add(new ResolvedProperty
                    {
                        FieldName = fieldDef.Name,
                        EffectiveApiName = fieldDef.EffectiveApiName,
                        CustomResolver = fieldDef.CustomResolver,
                        DiscriminatorField = schema.DiscriminatorField,
                        ConditionalFields = schema.ConditionalFields,
                        DiscriminatorResolvedProperty = discriminatorResolvedProperty
                    });
                }
            }
            return resolved.ToArray();
        }

        // Default: schema-driven properties with conditional logic support
        return effectiveFields.Select(f => new ResolvedProperty
        {
            FieldName = f.Name,
            EffectiveApiName = f.EffectiveApiName,
            CustomResolver = f.CustomResolver,
            DiscriminatorField = schema.DiscriminatorField,
            ConditionalFields = schema.ConditionalFields,
            DiscriminatorResolvedProperty = discriminatorResolvedProperty
        }).ToArray();
    }

    /// <summary>
    /// Query specific types by their Handles
    /// </summary>
    // Handle-first lookup avoids a full-document GetObjectsByTypeWithCount scan.
    private (JsonElement[] items, int totalCount, int filteredOutCount) QueryByHandles(string[] types, string[] handles,
        string[] fields, LevelQuery[] levelQueries, bool requireNonEmptyLevels = false)
    {
        var matchingObjects = new List<JsonElement>();
        var totalCount = 0;
        var filteredOutCount = 0;

        // Sort types by priority - more specific types first
        types = TypeRegistry.GetSortedTypes(types);

        // Process each handle individually
        foreach (var handleValue in handles)
        {
            try
            {
                var obj = GetObjectByHandle(handleValue);

                // Handles that resolve to null are skipped without an entry or any count.
                if (obj != null)
                {
                    var detectedType = DetermineObjectType(obj, types);
                    if (!string.IsNullOrEmpty(detectedType))
                    {
                        var result = BuildQueryResult(obj, fields, levelQueries, detectedType, requireNonEmptyLevels);
                        if (result != null)
                        {
                            matchingObjects.Add(result.Value);
                            totalCount++;
                        }
                        else
                        {
                            filteredOutCount++;
                        }
                    }
                    else
                    {
                        // Found object but couldn't determine type
                        matchingObjects.Add(JsonSerializer.SerializeToElement(new
                        {
                            error = $"No matching type found for handle {handleValue}",
                            handle = handleValue,
                            type = "TypeNotFound"
                        }));
                        // Unmatched types are counted in totalCount, but exceptions per handle are
                        // not.
                        totalCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Report the handle that could not be processed
                var errorItem = JsonSerializer.SerializeToElement(new
                {
                    error = $"Error processing handle {handleValue}: {ex.Message}",
                    handle = handleValue,
                    type = "HandleQueryError"
                });
                matchingObjects.Add(errorItem);
            }
        }

        return (matchingObjects.ToArray(), totalCount, filteredOutCount);
    }

    /// <summary>
    /// Normalizes skip and take parameters to safe values.
    /// Ensures skip is non-negative and take is at least 1.
    /// </summary>
    protected static (int skip, int take) NormalizeSkipTake(int skip, int take)
    {
        // Take is clamped to at least 1, so a request for zero items still returns one.
        return (Math.Max(0, skip), Math.Max(1, take));
    }

    #endregion

    #region Update Methods

    public string UpdateObjects(UpdateOperation[] operations)
    {
        var updatedObjectIds = new List<string>();
        var processedObjects = new List<object>();

        // Start update transaction
        _contextProvider.StartUpdateTransaction();

        try
        {
            // All operations share one transaction. Any failure is rethrown to the outer catch,
            // which ends every started object update and aborts, so either all operations commit
            // or none do.
            for (int opIndex = 0; opIndex < operations.Length; opIndex++)
            {
                var operation = operations[opIndex];

                // Layer usage state cleared during updates
                ClearLayerUsageCache();

                try
                {

                    if (operation.Handles != null)
                    {
                        // Update by specific handle values
                        foreach (var handleValue in operation.Handles)
                        {
                            var obj = GetObjectByHandle(handleValue);

                            if (obj == null)
                            {
                                throw new InvalidOperationException($"Object with handle '{handleValue}' not found");
                            }

                            // Start update for this object
                            _contextProvider.StartObjectUpdate(obj);
                            // Objects are recorded as soon as their update starts, so the rollback
                            // path can end them even if a later field write throws.
                            processedObjects.Add(obj);

                            // Handles and rootFilter are mutually exclusive - update either specific handles OR matching objects
                            // Update root-level fields
                            if (operation.FieldsToUpdate != null)
                            {
                                UpdateRootFields(obj, operation.FieldsToUpdate, operation.Type);
                            }

                            // Update level fields
                            if (operation.LevelUpdates != null)
                            {
                                foreach (var levelUpdate in operation.LevelUpdates)
                                {
                                    ProcessLevelUpdate(obj, levelUpdate, operation.Type,
                                        handleValue);
                                }
                            }

                            updatedObjectIds.Add(handleValue);
                        }
                    }
                    else if (!string.IsNullOrEmpty(operation.RootFilter))
                    {
                        // Update objects matching root filter
                        var (matchingObjects, _) = GetObjectsByTypeWithCount(operation.Type, operation.RootFilter, 0, 1000);

                        foreach (var obj in matchingObjects)
                        {
                            var handleValue = GetObjectHandle(obj);

                            // Start update for this object
                            _contextProvider.StartObjectUpdate(obj);
                            processedObjects.Add(obj);

                            // Update root-level fields
                            if (operation.FieldsToUpdate != null)
                            {
                                UpdateRootFields(obj, operation.FieldsToUpdate, operation.Type);
                            }

                            // Update level fields
                            if (operation.LevelUpdates != null)
                            {
                                foreach (var levelUpdate in operation.LevelUpdates)
                                {
                                    ProcessLevelUpdate(obj, levelUpdate, operation.Type,
                                        handleValue);
                                }
                            }

                            updatedObjectIds.Add(handleValue);
                        }
                    }
                    else
                    {
                        // With neither handles nor a filter the whole batch fails. An empty
                        // Handles array is not null, so it counts as a handle update of zero
                        // objects.
                        throw new InvalidOperationException($"Operation {opIndex + 1} for {operation.Type} must specify either Handles or RootFilter");
                    }
                }
                catch (Exception ex)
                {
                    // Provide contextual error information
                    var errorMessage = $"Operation {opIndex + 1} failed for {operation.Type}";
                    if (operation.Handles != null)
                    {
                        errorMessage += $" (handles: {string.Join(", ", operation.Handles)})";
                    }
                    else if (!string.IsNullOrEmpty(operation.RootFilter))
                    {
                        errorMessage += $" (filter: '{operation.RootFilter}')";
                    }
                    if (operation.FieldsToUpdate != null)
                    {
                        var fieldNames = string.Join(", ", operation.FieldsToUpdate.Keys);
                        errorMessage += $" (fields: {fieldNames})";
                    }
                    errorMessage += $": {ex.Message}";

                    throw new InvalidOperationException(errorMessage, ex);
                }
                finally
                {
                    // Reset layer-usage cache.
                    ClearLayerUsageCache();
                }
            }

            // End updates for all processed objects
            foreach (var obj in processedObjects)
            {
                _contextProvider.EndObjectUpdate(obj);
            }

            // Commit the update transaction
            _contextProvider.CommitUpdateTransaction();
        }
        catch (Exception e)
        {
            // Cleanup on error
            foreach (var obj in processedObjects)
            {
                // Errors while ending updates are swallowed so the abort still runs.
                try { _contextProvider.EndObjectUpdate(obj); } catch { }
            }
            _contextProvider.AbortUpdateTransaction();
            // On failure the summary reports every operation as failed and zero objects updated,
            // matching the full rollback.
            return JsonSerializer.Serialize(new
            {
                success = false,
                summary = new
                {
                    totalOperations = operations.Length,
                    successfulOperations = 0,
                    failedOperations = operations.Length,
                    totalObjectsUpdated = 0,
                    objectIds = new string[0]
                },
                modifiedObjects = new
                {
                    items = new object[0],
                    totalCount = 0,
                    hasMore = false
                },
                error = e.Message,
                message = "Update failed and rolled back: " + e.Message
            });
        }

        // Return comprehensive response with objectIds
        var uniqueObjectIds = updatedObjectIds.Distinct().ToArray();
        var objectIdsSample = uniqueObjectIds.Length <= 10
            ? uniqueObjectIds
            : uniqueObjectIds.Take(10).Append("...").ToArray();

        return JsonSerializer.Serialize(new
        {
            success = true,
            summary = new
            {
                totalOperations = operations.Length,
                successfulOperations = operations.Length,
                failedOperations = 0,
                totalObjectsUpdated = uniqueObjectIds.Length,
                objectIds = objectIdsSample
            },
            modifiedObjects = (string)null, // Omitted - verbose with minimal validation value
            message = $"Successfully updated {uniqueObjectIds.Length} object(s) in {operations.Length} operation(s)",
            hint = uniqueObjectIds.Length > 0 ? "Use queryAutoCADObjects with specific handles to verify changes if needed" : null
        });
    }

    private void UpdateRootFields(object obj, Dictionary<string, object> fieldUpdates, string objectType)
    {
        var schema = TypeRegistry.GetSchemaDefinition(objectType);
        if (schema?.WritableFields == null)
            return;

        foreach (var kvp in fieldUpdates)
        {
            // Only fields listed as writable in the schema may be set; any other key fails the
            // whole operation instead of being skipped.
            if (schema.WritableFields.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var fieldDef = schema.Fields.FirstOrDefault(f =>
                        f.Name.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));

                    if (fieldDef?.CustomWriter != null)
                    {
                        // Use custom writer
                        fieldDef.CustomWriter(obj, kvp.Value);
                    }
                    else
                    {
                        // Use standard property setter (EffectiveApiName is for extraction only).
                        var setter = obj.GetType().GetProperty(fieldDef?.ApiName ?? kvp.Key,
                            BindingFlags.Public | BindingFlags.Instance);
                        if (setter == null)
                        {
                            throw new InvalidOperationException(
                                $"Property '{fieldDef?.ApiName ?? kvp.Key}' not found on {obj.GetType().Name}");
                        }
                        setter.SetValue(obj, kvp.Value);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Failed to update field '{kvp.Key}' on {objectType}: {ex.Message}", ex);
                }
            }
            else
            {
                throw new ArgumentException(
                    $"Field '{kvp.Key}' is not writable for {objectType}. Available writable fields: {string.Join(", ", schema.WritableFields)}");
            }
        }
    }

    private void UpdateHierarchicalFields(object subObj, Dictionary<string, object> fieldUpdates,
                                        string objectType, string level)
    {
        var schema = TypeRegistry.GetSchemaDefinition(objectType);
        var levelDef = schema?.Levels?.FirstOrDefault(l =>
            string.Equals(l.Path, level, StringComparison.OrdinalIgnoreCase));

        // If no writable fields defined for this level, no updates allowed
        var levelWritableFields = levelDef?.WritableFields ?? Array.Empty<string>();
        // A level with no writable fields rejects any non-empty update, but an empty update map
        // passes silently.
        if (levelWritableFields.Length == 0)
        {
            // Throw exception if caller attempted to update fields on level with no writable fields
            if (fieldUpdates.Count > 0)
            {
                throw new ArgumentException($"No writable fields are defined for level '{level}' in {objectType}. Cannot update any fields at this level.");
            }
            return; // No fields were attempted, silently return
        }

        foreach (var kvp in fieldUpdates)
        {
            if (levelWritableFields.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var fieldDef = levelDef?.Fields?.FirstOrDefault(f =>
                        f.Name.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));

                    if (fieldDef?.CustomWriter != null)
                    {
                        // Use custom writer
                        fieldDef.CustomWriter(subObj, kvp.Value);
                    }
                    else
                    {
                        // Use standard property setter (EffectiveApiName is for extraction only).
                        var setter = subObj.GetType().GetProperty(fieldDef?.ApiName ?? kvp.Key,
                            BindingFlags.Public | BindingFlags.Instance);
                        if (setter == null)
                        {
                            throw new InvalidOperationException(
                                $"Property '{fieldDef?.ApiName ?? kvp.Key}' not found on {subObj.GetType().Name} at level '{level}'");
                        }
                        setter.SetValue(subObj, kvp.Value);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Failed to update field '{kvp.Key}' on {objectType} at level '{level}': {ex.Message}", ex);
                }
            }
            else
            {
                throw new ArgumentException(
                    $"Field '{kvp.Key}' is not writable for {objectType} at level '{level}'. Available writable fields: {string.Join(", ", levelWritableFields)}");
            }
        }
    }

    private void ProcessLevelUpdate(object rootObj, LevelUpdate levelUpdate,
                                  string objectType, string handle)
    {
        // Navigate to matching objects at the specified level
        var targetObjects = NavigateToUpdateTarget(rootObj, levelUpdate.Level, levelUpdate.Identifiers, objectType);

        // The update fails if the level yields no objects, and fails again if the filter leaves
        // none, so an operation never quietly updates nothing.
        if (targetObjects == null || targetObjects.Length == 0)
        {
            throw new InvalidOperationException(
                $"No objects found at level '{levelUpdate.Level}' for handle '{handle}'");
        }

        // Apply filter if specified
        if (!string.IsNullOrEmpty(levelUpdate.Filter))
        {
            targetObjects = ApplySchemaAwareFilteringForLevel(targetObjects,
                levelUpdate.Filter, levelUpdate.Level, objectType);
        }

        if (targetObjects == null || targetObjects.Length == 0)
        {
            throw new InvalidOperationException(
                $"No objects matched the filter {levelUpdate.Filter} at level '{levelUpdate.Level}' for handle '{handle}'");
        }

        // Update fields on each matching object
        if (levelUpdate.FieldsToUpdate != null)
        {
            foreach (var subObj in targetObjects)
            {
                UpdateHierarchicalFields(subObj, levelUpdate.FieldsToUpdate, objectType, levelUpdate.Level);
            }
        }
    }

    private object[] NavigateToUpdateTarget(object rootObj, string levelPath, string[] identifiers, string objectType)
    {
        if (string.IsNullOrEmpty(levelPath))
            return new[] { rootObj };

        // Parse level path into segments
        var pathSegments = levelPath.Split('.');
        object[] currentObjects = new[] { rootObj };
        string cumulativePath = "";

        // Navigate through each segment
        for (int i = 0; i < pathSegments.Length; i++)
        {
            var segment = pathSegments[i];
            var nextObjects = new List<object>();

            // Build cumulative path for custom resolver lookup
            cumulativePath = string.IsNullOrEmpty(cumulativePath) ? segment : cumulativePath + "." + segment;


            // Navigate from each current object
            foreach (var obj in currentObjects)
            {
                var levelResult = NavigateToLevelProperty(obj, segment, cumulativePath, objectType);
                if (levelResult != null)
                {
                    // Normalize navigation result to array
                    var objects = NormalizeToObjectArray(levelResult);

                    // Apply identifier filtering at this level if provided
                    if (identifiers != null && i < identifiers.Length &&
                        !string.IsNullOrEmpty(identifiers[i]))
                    {
                        objects = FilterUpdateTargets(objects, identifiers[i], cumulativePath, objectType);
                    }

                    nextObjects.AddRange(objects);
                }
            }

            currentObjects = nextObjects.ToArray();

            // If no objects found at this level, stop early
            if (currentObjects.Length == 0)
                break;
        }

        return currentObjects;
    }

    private object[] FilterUpdateTargets(object[] objects, string identifierValue, string levelPath, string objectType)
    {
        if (objects == null || objects.Length == 0 || string.IsNullOrEmpty(identifierValue))
            return objects ?? new object[0];

        // Get the level definition to find the identifier field
        var schema = TypeRegistry.GetSchemaDefinition(objectType);
        var levelDef = schema?.Levels?.FirstOrDefault(l =>
            string.Equals(l.Path, levelPath, StringComparison.OrdinalIgnoreCase));

        // If no level definition or no identifier field specified, fall back to 'name'
        if (levelDef?.IdentifierField == null)
        {
            return objects.Where(obj =>
            {
                var nameValue = GetPropertyOrMethodValue(obj, "name");
                return nameValue?.ToString()?.Equals(identifierValue, StringComparison.OrdinalIgnoreCase) == true;
            }).ToArray();
        }

        // Use the specified identifier field
        return objects.Where(obj =>
        {
            var identifierFieldValue = GetPropertyOrMethodValue(obj, levelDef.IdentifierField);
            return identifierFieldValue?.ToString()?.Equals(identifierValue, StringComparison.OrdinalIgnoreCase) == true;
        }).ToArray();
    }

    #endregion
}
