using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension
{
    /// <summary>
    /// Extension methods for registering schemas with the TypeRegistry
    /// Following clean architecture principles - registration separated from definition
    /// </summary>
    public static class JsonSchemaRegistrationExtensions
    {
        /// <summary>
        /// Register a schema for a specific type name with the TypeRegistry
        /// </summary>
        /// <param name="schema">Schema to register (typically JSON-converted)</param>
        /// <param name="typeName">Type name to register under (case-insensitive)</param>
        /// <param name="collectionResolver">Optional collection resolver for collection objects (e.g., LayerTable)</param>
        /// <param name="aliases">Optional type name aliases</param>
        /// <returns>The schema definition (fluent interface)</returns>
        public static JsonSchemaDefinition Register(
            this JsonSchemaDefinition schema,
            string typeName,
            Func<Database, IEnumerable<object>> collectionResolver = null,
            params string[] aliases)
        {
            // The name check runs before the schema check, so a bad name is reported even when the
            // schema is also null.
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("Type name cannot be null or empty", nameof(typeName));

            if (schema == null)
                throw new ArgumentNullException(nameof(schema), "Schema cannot be null");

            if (schema.Type == null)
                throw new ArgumentNullException("schema.Type cannot be null");

            // Create context-based collection resolver
            Func<object, IEnumerable<object>> contextBasedResolver = null;
            // Without a resolver, null is passed, and the registry receives no collection resolver
            // for this type.
            if (collectionResolver != null)
            {
                // The resolver is adapted to take an untyped context; any context other than a
                // Database yields an empty sequence instead of throwing.
                contextBasedResolver = (context) =>
                {
                    if (context is Database database)
                    {
                        return collectionResolver(database);
                    }
                    return Enumerable.Empty<object>();
                };
            }

            // Direct schema registration
            TypeRegistry.RegisterType(typeName.ToLowerInvariant(),
                schema.Type,
                schema,
                contextBasedResolver,
                schema.Category,
                aliases);

            return schema;
        }

        /// <summary>
        /// Merge a schema with an existing schema for the specified type name
        /// Used for extending schemas with new fields/levels
        /// </summary>
        /// <param name="schema">Schema to merge (JSON-converted)</param>
        /// <param name="typeName">Type name to merge with</param>
        /// <returns>The schema definition (fluent interface)</returns>
        public static JsonSchemaDefinition MergeInto(this JsonSchemaDefinition schema, string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("Type name cannot be null or empty", nameof(typeName));

            if (schema == null)
                throw new ArgumentNullException(nameof(schema), "Schema cannot be null");

            // Unlike Register, the type name is passed through without lower-casing.
            TypeRegistry.ExtendType(typeName, schema);
            
            return schema;
        }
    }
}
