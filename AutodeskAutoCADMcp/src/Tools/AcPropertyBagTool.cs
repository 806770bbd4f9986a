/*
 * Exposes four MCP server tools that let a client inspect drawing objects through the property-bag
 * layer: type discovery, paged queries, statistical aggregation and a comparison against a
 * template drawing. Query and aggregate run their work inside
 * ToolHelper.RunOnDatabaseWithTransaction, build a PropertyBagService over a ContextProvider for
 * that database, and return its JSON as is. Both temporarily change the shared static
 * ToolHelper.SelectionContext, clearing it for the "drawing" scope, and restore it afterwards. The
 * check tool runs one query array twice, once on the active drawing and once on the template, then
 * hands both results to QueryResultComparer. Failures come back as a JSON object with a single
 * "error" property rather than as exceptions.
 */
using ModelContextProtocol.Server;
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Mcp.Common.Util;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Context;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;

namespace Autodesk.AutoCAD.Mcp.Tools
{
    /// <summary>
    /// Marks the class so the MCP server can find its static tool methods; the class has no
    /// instance state.
    /// </summary>
    [McpServerToolType]
    public sealed class AcPropertyBagTool
    {
        /// <summary>
        /// The Description text here is a placeholder, not what clients are shown.
        /// </summary>
        [McpServerTool(Name = "discoverAutoCADTypes",
                       Title = "Analyze drawing objects")]
        [Description($"Discover types and schemas. This description will be replaced dynamically.")]
        public static string DiscoverAutoCADTypes(
            [Description("REQUIRED: Exact type names from AVAILABLE TYPES list (e.g., ['text', 'civil3d_alignment']). Use exact names - no fuzzy matching.")]
            string[] types)
        {
            // Catches both a null array and an empty one, so the registry is never asked to
            // describe nothing.
            if (types == null || types.Length == 0)
            {
                // Anonymous object so the error serializes as {"error": "..."}, the same shape the
                // other tools use for failures.
                var emptyParamsError = new
                {
                    error = "Types parameter is required. Specify exact type names from AVAILABLE TYPES list, e.g., ['text', 'dimension', 'civil3d_alignment']."
                };
                return JsonSerializer.Serialize(emptyParamsError);
            }

            // Schemas are always included, because the query tool's workflow expects field names
            // taken from this output.
            return TypeRegistry.DescribeTypes(types, includeSchemas: true);
        }


        /// <summary>
        /// The long Description is the guidance text clients see for this tool; it documents the
        /// QueryOperation fields, the filter syntax and how to read results.
        /// </summary>
        [McpServerTool(Name = "queryAutoCADObjects",
                       Title = "Analyze object properties")]
        [Description(@"📋 MANDATORY WORKFLOW 📋
1. NEVER query without knowing schemas - MUST call discoverAutoCADTypes() FIRST to get schema information (unless you already have the needed schemas from a previous call in this conversation)
2. 🚨 DECISION CHECKPOINT: Ask yourself ""Does the user want COUNTS, STATISTICS, BREAKDOWNS, or TOTALS?""
   → If YES: call ONLY aggregateAutoCADObjects and respond to user directly. DO NOT call queryAutoCADObjects.
   → If NO: proceed to step 3
3. Call queryAutoCADObjects ONLY when you need actual object details (names, properties, coordinates, specific field values)
4. CONTEXT: Default to 'auto' unless user explicitly states scope. Use 'drawing' only when asking about the entire drawing, 'selection' only when asking about selected objects.

🚨 CRITICAL: NEVER manually count results from queryAutoCADObjects - this causes errors! Always use aggregateAutoCADObjects for any counting/statistics.

🚨 CRITICAL LIMITATIONS:
• Use only types from discoverAutoCADTypes description. If a type isn't listed, acknowledge the limitation.
• Filtered results are FINAL - don't retry with broader queries unless user requests it.

⚠️ IMPORTANT NOTES:
• Always honor type descriptions and field descriptions from schemas - they contain critical guidance for specific tasks like compliance checking.
• For Civil 3D style operations, use the dedicated Civil 3D style tool instead.
• Civil 3D status checking: MUST query isReferenceObject and isReferenceStale fields to get complete status.

📐 COORDINATE SYSTEM & UNITS (report values exactly as returned):
• All coordinate values are in World Coordinate System (WCS) - inform user if relevant
• Length, coordinates, angles follow drawing units (LUNITS, AUNITS). Do not append unit labels unless the user asks
• When citing or presenting numeric values from query results (coordinates, length, angle, etc.), use the exact format as returned: if the result uses scientific notation (e.g. 9.85929376E+02, 1.03200000E+03), cite in that form; if decimal or other format, keep it. If a numeric value has no explicit unit suffix in the result, do not add any unit label. Do not convert or round when repeating values to the user
• Type drawing_units is for unit-system context only (lengthUnit, angleUnit, etc.); use it when you need to report or explain units, not for entity property values
💡 EFFICIENCY: Query only what you need! Use specific fields, filters, requireNonEmptyLevels.

QueryOperation[] parameters:
• type (required): from discoverAutoCADTypes()
• fields (RECOMMENDED): field names from schema. Supports dot notation for nested properties (e.g., ""layer.name"", ""textStyle.name"")
• handles (optional): query specific database objects by handle - alternative to type-based
• filter (optional): ""name contains Wall"", ""length > 100"", ""layer.name = DOORS""
• skip/take (optional): pagination - skip first N, return next M. Default: skip=0, take=200
• levelQueries (optional): [{level: ""baselines.regions"", fields: [""name""], filter: ""...""}]
• requireNonEmptyLevels (optional, default: false): when true, exclude objects where ALL level queries return empty results (keeps objects with ANY matching level data)

🔑 FIELDS - TWO OPTIONS:
• Top-level: [""layer""] → returns full object {name, handle}
• Dot notation: [""layer.name""] → returns only nested value ""DOORS""

FILTER SYNTAX: =, !=, <, >, contains, startswith, endswith, AND, OR. AND has higher precedence. NO parentheses. ALL TEXT FILTERING IS CASE-INSENSITIVE.
NULL FILTERING: Use '= null' or '!= null' (case-insensitive) to filter by null values.

• Always state the scope in your answer based on meta.context: if ""selection"" → clarify results are from the current selection, not the full drawing; if ""drawing"" → state results are from the entire drawing.

RESULT INTERPRETATION:
• requireNonEmptyLevels=true uses OR logic: objects are kept if ANY level query has results, excluded only if ALL level queries are empty
• When objects are ""omitted because required levels were empty"", those objects had no matching data in any of the specified level queries - the returned results are DEFINITIVE
• Empty results with specific filters are CONCLUSIVE - do not retry with different filters unless user requests it
• If a field shows null despite schema indicating a primitive type (number/string/boolean/array, etc.), it means property extraction failed or the value was unavailable. For object types, null is often valid (no related object)
• If meta.notices exists, output a ""Notices:"". Information display for user must be the 1:1 same that information from meta.notices with no your interpretation
🔧 CONDITIONAL FIELDS BEHAVIOR:
• Only applicable conditional fields appear in results based on discriminator field value
• When querying fields from multiple conditional branches, some fields will be missing for different conditions - treat them as - or similar
• Example: For hatch with ""hatchObjectType"" discriminator, querying both ""pattern"" and ""gradientName"": HatchObject types will have pattern but not gradientName, and GradientObject types will have gradientName but not pattern. When presented together, missing fields should show as - or similar, or adjust column headers/titles if needed for clarity

EXAMPLES:
[{type: ""line"", fields: [""start"", ""end"", ""length""], filter: ""length > 100""}]
[{type: ""civil3d_corridor"", fields: [""name""], requireNonEmptyLevels: true, levelQueries: [{level: ""baselines.regions"", fields: [""name""], filter: ""name = 'MainRegion'""}]}]
[{handles: [""A1B2""], fields: [""name"", ""description""]}]

NOTE: Any schema information in results uses compact field format: [""fieldName"", ""type""] or [""fieldName"", ""type"", ""description""]")]
        public static Task<string> QueryAutoCADObjects(
            [Description("Required array of QueryOperation objects - pass multiple objects to batch query different types with individual parameters")]
            QueryOperation[] queries,
            [Description("Required. Choose based on user's intent: 'auto' = respect active selection if present, otherwise full drawing; 'drawing' = all objects in the full drawing regardless of selection; 'selection' = only currently selected objects.")]
            string context,
            [Description("Optional path to a side drawing file to query instead of the active drawing")]
            string? sideDrawingPath = null)
        {
            // sideDrawingPath is passed through, so a null value targets the active drawing and a
            // path targets that file instead.
            return ToolHelper.RunOnDatabaseWithTransaction(db =>
            {
                // SelectionContext is static and shared by every tool call, so its value is saved
                // here and put back in the finally block.
                var savedContext = ToolHelper.SelectionContext;
                
                // Only "drawing" changes anything, compared case-insensitively, so "Drawing" also
                // works; "auto", "selection" and any other string leave the current selection
                // context in effect.
                if (string.Equals(context, "drawing", StringComparison.OrdinalIgnoreCase))
                {
                    ToolHelper.SelectionContext = null;
                }
                
                try
                {
                    // Validation runs before any query is altered or executed; a non-null result
                    // is already a JSON error string and is returned unchanged.
                    var errorJson = QueryOperation.ValidateQueriesAndGetErrorJson(queries);
                    if (errorJson != null)
                        return errorJson;

                    // Records whether any query was capped below, so the result can carry a hint
                    // explaining the cap.
                    bool autoLimited = false;
                    for (int i = 0; i < queries.Length; i++)
                    {
                        // The ?. yields null for a null Fields array, which is not equal to 0, so
                        // the second test is what catches null; together they cover missing and
                        // empty fields.
                        if (queries[i].Fields?.Length == 0 || queries[i].Fields == null)
                        {
                            // A query with no fields would return every property of every object,
                            // so it is cut to a single sample object; this writes into the
                            // caller's array.
                            queries[i].Take = 1;
                            autoLimited = true;
                        }

                        // Applies the same one-object cap to nested level queries that have no
                        // fields of their own.
                        if (queries[i].LevelQueries != null && queries[i].LevelQueries.Length > 0)
                        {
                            for (int j = 0; j < queries[i].LevelQueries.Length; j++)
                            {
                                var levelQuery = queries[i].LevelQueries[j];
                                if (levelQuery.Fields?.Length == 0 || levelQuery.Fields == null)
                                {
                                    levelQuery.Take = 1;
                                    autoLimited = true;
                                }
                            }
                        }
                    }

                    // A new service and context provider are built per call over the database this
                    // lambda receives, so nothing is shared between calls.
                    var service = new PropertyBagService(new ContextProvider(db));
                    var jsonResult = service.QueryPropertyBags(queries);

                    // Without a cap the service's JSON passes through untouched; with one it is
                    // parsed and rebuilt to add two keys.
                    if (autoLimited)
                    {
                        // Values deserialize as JsonElement, so they are written back out
                        // unchanged when the dictionary is serialized again; a result that is not
                        // a JSON object throws here and is reported through the catch below.
                        var resultObj = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonResult);
                        // A result of literal "null" deserializes to null, and then the original
                        // string is returned without the hint.
                        if (resultObj != null)
                        {
                            // Top-level flag so the client can tell that a short result was caused
                            // by the cap and not by the data.
                            resultObj["autoLimited"] = true;
                            // The hint points the client toward skip: 1 with explicit fields,
                            // because the first object was already returned.
                            resultObj["hint"] = "Some queries were limited to 1 object because no 'fields' were specified (applies to both root and level queries). To get more, use skip with specific fields you've seen here, e.g.: {fields: ['field1', 'field2'], skip: 1}";
                            return JsonSerializer.Serialize(resultObj);
                        }
                    }

                    // Reached with no cap applied, or when the capped result could not be rebuilt.
                    return jsonResult;
                }
                catch (Exception ex)
                {
                    // Any failure while querying becomes {"error": message} so the tool call
                    // itself still returns a string.
                    var error = new { error = ex.Message };
                    return JsonSerializer.Serialize(error);
                }
                finally
                {
                    // Runs on success, early return and exception alike, so a "drawing"-scoped
                    // call never leaves the selection cleared for later calls.
                    ToolHelper.SelectionContext = savedContext;
                }
            }, sideDrawingPath);
        }

        /// <summary>
        /// No fields are changed here: aggregation returns statistics only, so there is no
        /// equivalent of the one-object cap.
        /// </summary>
        [McpServerTool(Name = "aggregateAutoCADObjects",
                       Title = "Aggregate objects with statistics")]
        [Description(@"Aggregate objects: count, sum, avg, min, max, minabs, maxabs. Returns statistics only.
• Always state the scope in your answer based on meta.context: if ""selection"" → clarify results are from the current selection, not the full drawing; if ""drawing"" → state results are from the entire drawing.

AggregateOperation: type, filter, level, rollupBy, aggregations[]
• type: from discoverAutoCADTypes()
• filter: same as queryAutoCADObjects
• level: nested path like ""baselines.regions""
• rollupBy: {""__root"": [""name""], ""baselines"": [""name""]}
• aggregations[]: AggregationSpec array, defaults to single count

AggregationSpec: type, field, groupBy, orderBy, ascending
• type: ""count""|""sum""|""avg""|""min""|""max""|""minabs""|""maxabs""
• field: for sum/avg/min/max/minabs/maxabs
• groupBy: optional grouping field
• orderBy: aggregation type OR groupBy field
• ascending: default false (DESC)
• minabs/maxabs: min/max of absolute values (for signed fields like slope)

[{type: ""entity"", aggregations: [{type: ""count"", groupBy: ""layer.name"", orderBy: ""count""}]}]
[{type: ""civil3d_pipe"", aggregations: [{type: ""maxabs"", field: ""slope"", groupBy: ""network.name""}]}]")]
        public static Task<string> AggregateAutoCADObjects(
            [Description("Required array of AggregateOperation objects")]
            AggregateOperation[] operations,
            [Description("Required. Choose based on user's intent: 'auto' = respect active selection if present, otherwise full drawing; 'drawing' = all objects in the full drawing regardless of selection; 'selection' = only currently selected objects.")]
            string context,
            [Description("Optional path to a side drawing file to aggregate instead of the active drawing")]
            string? sideDrawingPath = null)
        {
            // Uses the same database-and-transaction wrapper and optional side drawing as the
            // query tool.
            return ToolHelper.RunOnDatabaseWithTransaction(db =>
            {
                // Saved for the same reason as in the query tool: the selection context is a
                // shared static value.
                var savedContext = ToolHelper.SelectionContext;
                
                // Same scope rule as the query tool: only "drawing", in any casing, ignores the
                // current selection.
                if (string.Equals(context, "drawing", StringComparison.OrdinalIgnoreCase))
                {
                    ToolHelper.SelectionContext = null;
                }
                
                try
                {
                    // Operations are handed to the service without any validation step at this
                    // level.
                    var service = new PropertyBagService(new ContextProvider(db));
                    return service.AggregatePropertyBags(operations);
                }
                catch (Exception ex)
                {
                    // Errors take the same {"error": message} shape as the other tools.
                    var error = new { error = ex.Message };
                    return JsonSerializer.Serialize(error);
                }
                finally
                {
                    // Restores the caller's selection context whether aggregation succeeded or
                    // threw.
                    ToolHelper.SelectionContext = savedContext;
                }
            }, sideDrawingPath);
        }

        /// <summary>
        /// Unlike the other tools, this one sets no Title and does not accept a context parameter.
        /// </summary>
        [McpServerTool(Name = "checkAutoCADObjects")]
        [Description(@"Compare current vs template for compliance checks. Queries ALL objects from both drawings and returns differences.
Use queryAutoCADObjects format (don't specify skip/take). Request only essential fields to minimize tokens.
Limits to 500 diffs per type/level - use field/type filters if truncated.

⚠️ IMPORTANT: compareByField must be included in query fields for matching to work. If a type's schema doesn't have a suitable comparison field, use queryAutoCADObjects on both drawings instead.")]
        public static async Task<string> CheckAutoCADObjects(
            [Description("Queries (same format as queryAutoCADObjects, skip/take ignored)")]
            QueryOperation[] queries,
            [Description("Full path to template drawing file")]
            string templatePath,
            [Description("Field name to match objects between drawings")]
            string compareByField = "name")
        {
            // A single catch covers the file check, both database runs and the comparison.
            try
            {
                // A template path that does not exist, including an empty one, is rejected before
                // either drawing is opened.
                if (!File.Exists(templatePath))
                {
                    return JsonSerializer.Serialize(new { error = $"Template file does not exist: {templatePath}" });
                }

                // Validation comes before skip and take are overwritten, so errors are reported
                // for the queries as the caller sent them.
                var errorJson = QueryOperation.ValidateQueriesAndGetErrorJson(queries);
                if (errorJson != null)
                    return errorJson;

                // Any paging the caller sent is replaced, because a diff made from a single page
                // of either drawing would show false differences.
                foreach (var q in queries)
                {
                    // int.MaxValue removes the page-size limit so every matching object is
                    // returned.
                    q.Take = int.MaxValue;
                    q.Skip = 0;
                    if (q.LevelQueries != null)
                    {
                        // Nested level queries are unpaged too, since differences inside nested
                        // levels would otherwise be missed.
                        foreach (var lq in q.LevelQueries)
                        {
                            lq.Take = int.MaxValue;
                            lq.Skip = 0;
                        }
                    }
                }

                // The same query array is used on the active drawing and then on the template. It
                // must not be changed between the two runs, or the comparison would be one-sided.
                // Both drawings are compared whole, so a selection sent with the call is not used
                // for either query; the call's selection context ends with the call.
                ToolHelper.SelectionContext = null;
                // Called without a path, so this run targets the active drawing.
                string currentJson = await ToolHelper.RunOnDatabaseWithTransaction(db =>
                {
                    var service = new PropertyBagService(new ContextProvider(db));
                    return service.QueryPropertyBags(queries);
                });

                // Runs only after the active-drawing query has finished, and opens the template
                // through its path.
                string templateJson = await ToolHelper.RunOnDatabaseWithTransaction(sideDb =>
                {
                    var sideService = new PropertyBagService(new ContextProvider(sideDb));
                    return sideService.QueryPropertyBags(queries);
                }, templatePath);

                // The result is the comparer's output; objects are paired across the two drawings
                // by compareByField, which defaults to "name".
                var comparer = new QueryResultComparer();
                return comparer.Compare(currentJson, templateJson, queries, compareByField);
            }
            catch (Exception ex)
            {
                // An exception from either drawing or from the comparison is returned as a single
                // error object, and no partial diff is produced.
                return JsonSerializer.Serialize(new { error = ex.Message });
            }
        }
    }
}
