/*
 * Describes an update request against one registered type, which targets entities by handles or by
 * a root filter and carries field values to write plus optional level-scoped updates.
 * ValidateSchemas checks the type name, the writable field names and the level paths against
 * TypeRegistry. ValidateLogic checks the targeting rule. Both return lists of error strings that
 * are empty when nothing is wrong, and they do not call each other.
 */
using System.Text.Json;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Operations;

public class UpdateOperation
{
        public required string Type { get; set; }
        public string[]? Handles { get; set; }
        public string? RootFilter { get; set; }
        public Dictionary<string, object?>? FieldsToUpdate { get; set; }

        /// <summary>
        /// Level updates - defines bulk property changes to items within specific levels
        /// Used instead of handles/rootFilter + fieldsToUpdate for targeted level updates
        /// </summary>
        public LevelUpdate[]? LevelUpdates { get; set; }

    /// <summary>
    /// Validate schemas for update operation
    /// </summary>
    public List<string> ValidateSchemas()
    {
        var errors = new List<string>();

        if (!TypeRegistry.IsValidType(Type))
        {
            errors.Add($"Unknown type '{Type}'");
            // The field and level checks below need a known type's schema, so an unknown type
            // yields this single error.
            return errors;
        }

        // Validate fields if FieldsToUpdate is specified
        if (FieldsToUpdate != null && FieldsToUpdate.Count > 0)
        {
            var fieldsToUpdate = FieldsToUpdate.Keys.ToArray();
            // checkWritableOnly limits the check to writable fields, so a readable but read-only
            // field is rejected here.
            if (!TypeRegistry.AreValidFields(Type, fieldsToUpdate, checkWritableOnly: true))
            {
                // The schema is read only after the registry reports a failure, to name the
                // offending keys. The match is case-insensitive, so a failure where every key
                // matches ignoring case adds no message.
                var schemaDefinition = TypeRegistry.GetSchemaDefinition(Type);
                var validFields = schemaDefinition?.WritableFields ?? Array.Empty<string>();
                var invalidFields = fieldsToUpdate.Where(fieldName =>
                    !validFields.Any(vf => string.Equals(vf, fieldName, StringComparison.OrdinalIgnoreCase))
                ).ToArray();

                if (invalidFields.Any())
                {
                    errors.Add($"Invalid writable fields for type '{Type}': {string.Join(", ", invalidFields)}");
                }
            }
        }

        // Validate levels if LevelUpdates is specified
        if (LevelUpdates?.Length > 0)
        {
            var requestedLevels = LevelUpdates.Select(lu => lu.Level).ToArray();
            if (!TypeRegistry.AreValidLevels(Type, requestedLevels))
            {
                var schemaDefinition = TypeRegistry.GetSchemaDefinition(Type);
                var validLevels = schemaDefinition?.Levels?.Select(l => l.Path).ToArray() ?? Array.Empty<string>();
                // Same case-insensitive narrowing as for fields, listing only the unknown level
                // paths.
                var invalidLevels = requestedLevels.Where(levelPath =>
                    !validLevels.Any(vl => string.Equals(vl, levelPath, StringComparison.OrdinalIgnoreCase))
                ).ToArray();

                if (invalidLevels.Any())
                {
                    errors.Add($"Invalid levels for type '{Type}': {string.Join(", ", invalidLevels)}");
                }
            }
        }

        return errors;
    }

    /// <summary>
    /// Validate logic for update operation
    /// </summary>
    public List<string> ValidateLogic()
    {
        var errors = new List<string>();

        // An empty Handles array counts as no handles, and an empty RootFilter counts as absent.
        // For example, Handles = [] with RootFilter "Layer=A" passes.
        var hasHandles = Handles?.Length > 0;
        var hasRootFilter = !string.IsNullOrEmpty(RootFilter);

        // Exactly one targeting mode is required, and this check is made even when LevelUpdates is
        // set.
        if (!hasHandles && !hasRootFilter)
        {
            errors.Add("Must have either handles OR rootFilter (not neither)");
        }
        else if (hasHandles && hasRootFilter)
        {
            errors.Add("Cannot have both handles AND rootFilter (choose one)");
        }

        return errors;
    }
}
