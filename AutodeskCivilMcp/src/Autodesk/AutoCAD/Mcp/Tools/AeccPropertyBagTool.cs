/*
 * Exposes an MCP tool that applies a batch of update operations to drawing objects inside one
 * database transaction run as a mutation. Every operation is validated first, with schema and
 * logic errors gathered per array index. If any operation fails, nothing is updated and a JSON
 * error report is returned, with type schemas attached when schema errors occurred. Otherwise the
 * operations go to PropertyBagService.UpdateObjects through a ContextProvider built on the same
 * database. Any exception inside the transaction body becomes a JSON object holding its message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Context;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.Util;
using ModelContextProtocol.Server;

namespace Autodesk.AutoCAD.Mcp.Tools;

[McpServerToolType]
public sealed class AeccPropertyBagTool
{
    /// <summary>
    /// The description text is what the MCP client reads, so edits to it change how callers build
    /// operations.
    /// </summary>
    [McpServerTool(Name = "updateAutoCADObjects", Title = "Modify objects"), Description(
@"⚠️ MANDATORY 3-STEP WORKFLOW ⚠️
1. discoverAutoCADTypes() - get schemas (unless you already have the needed schemas from a previous call in this conversation)
2. queryAutoCADObjects() - find objects to update
3. updateAutoCADObjects() - perform updates
Each step depends on the previous step.

⚠️ NOTE: For Civil 3D style operations, use the dedicated Civil 3D style tool instead.
ATOMIC: ALL operations succeed or ALL are rolled back.

UpdateOperation array - each object has:
• type (required): from discoverAutoCADTypes()
• handles (optional): precise root database objects by handle from queryAutoCADObjects() - SAFEST
• rootFilter (optional): bulk root updates - same syntax as queryAutoCADObjects
• fieldsToUpdate (optional): {field: value} pairs - only writableFields from schemas
• levelUpdates (optional): hierarchical updates - see structure below

ROOT TARGETING: Use handles (precise) OR rootFilter (bulk) - NOT both

LEVELUPDATES STRUCTURE:
• level (required): dot notation path - ""baselines"", ""baselines.regions""
• fieldsToUpdate (required): {field: value} pairs for this level
• identifiers (optional): precise targeting - [""baselineName""] - SAFEST for levels
• filter (optional): additional filtering after identifier navigation - same syntax as queryAutoCADObjects

EXAMPLES:
[{type: ""line"", handles: [""A1B2""], fieldsToUpdate: {""startPoint"": [0,0,0]}}]
[{type: ""text"", rootFilter: ""height < 5"", fieldsToUpdate: {""height"": 10}}]
[{type: ""text"", rootFilter: ""textStyle.name = 'Standard'"", fieldsToUpdate: {""height"": 12}}]

NOTE: Any schema information in results uses compact field format: [""fieldName"", ""type""] or [""fieldName"", ""type"", ""description""]")]
    public static Task<string> UpdateAutoCADObjects(
        [Description(@"Array of update operations. Each operation needs: Type, and either Handles (for root targeting) or RootFilter (for bulk updates). Optional: FieldsToUpdate (root property:value pairs), LevelUpdates (array with level path, fieldsToUpdate, and either identifiers array for precise targeting OR filter for bulk targeting).")] UpdateOperation[] operations)
    {
        // Everything below runs inside the transaction-wrapped callback, so validation, updating
        // and error reporting all see the same database.
        return ToolHelper.RunOnDatabaseWithTransaction(db =>
        {
            try
            {
                // Pairs each failing operation's array index with its joined error text, so the
                // caller can find which entry to correct.
                var validationErrors = new List<(int index, string error)>();
                // Set when any operation has a schema error, so schemas are attached only when
                // they would help.
                bool hasSchemaErrors = false;

                // A null array throws here and lands in the catch below. An empty array passes
                // validation and goes straight to UpdateObjects.
                for (int i = 0; i < operations.Length; i++)
                {
                    var schemaValidationErrors = operations[i].ValidateSchemas();
                    var logicValidationErrors = operations[i].ValidateLogic();

                    // Logic errors alone never set the schema flag; they are still reported
                    // through allErrors.
                    if (schemaValidationErrors.Any())
                    {
                        hasSchemaErrors = true;
                    }

                    var allErrors = schemaValidationErrors.Concat(logicValidationErrors).ToArray();
                    if (allErrors.Any())
                    {
                        // For example, errors "a" and "b" become "a; b".
                        string errorMessage = string.Join("; ", allErrors);
                        validationErrors.Add((i, errorMessage));
                    }
                }

                // Validation finishes for the whole batch before any update starts, so one bad
                // entry stops every entry.
                if (validationErrors.Any())
                {
                    var response = new
                    {
                        error = "Invalid update operations",
                        invalidOperationCount = validationErrors.Count,
                        validationErrors = validationErrors.Select(e => new { operationIndex = e.index, error = e.error })
                    };

                    if (hasSchemaErrors)
                    {
                        // Drops null or empty type names and duplicates, so ["line", "line", ""]
                        // becomes ["line"].
                        var typeNames = operations.Select(op => op.Type).Where(t => !string.IsNullOrEmpty(t)).Distinct().ToArray();
                        // DescribeTypes returns JSON text. Parsing it back to an object lets it
                        // nest as real JSON rather than as an escaped string.
                        var schemas = JsonSerializer.Deserialize<object>(TypeRegistry.DescribeTypes(typeNames, true))!;

                        return JsonSerializer.Serialize(new
                        {
                            response.error,
                            response.invalidOperationCount,
                            response.validationErrors,
                            relevantSchemas = schemas,
                            fix = "Fix your operations using the discovered schemas. If any types are missing, use discoverAutoCADTypes() to find them."
                        });
                    }

                    return JsonSerializer.Serialize(response);
                }

                // The context provider and the service are built only after validation succeeds,
                // on the transaction's database.
                var contextProvider = new ContextProvider(db);
                var service = new PropertyBagService(contextProvider);

                // The service's string is returned unchanged as the tool result.
                return service.UpdateObjects(operations);
            }
            catch (System.Exception ex)
            {
                // Only the message goes back to the caller, not the exception type or stack trace.
                return JsonSerializer.Serialize(new
                {
                    error = ex.Message
                });
            }
        }, null, ToolExecutionType.Mutation);
    }
}
