using System.Collections.Concurrent;
using System.Text.Json;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry
{
    /// <summary>
    /// Centralized registry for type definitions and collection resolution
    /// Provides type schemas, collection resolvers, and category information for external servers
    /// </summary>
    public static class TypeRegistry
    {
        // Core registry storage - maps type names to complete type information
        private static readonly ConcurrentDictionary<string, JsonSchemaDefinition> _allSchemas = new();
        private static readonly ConcurrentDictionary<string, Func<object, IEnumerable<object>>> _collectionResolvers = new();
        private static readonly ConcurrentDictionary<Type, string> _allObjectTypes = new();
        private static readonly ConcurrentDictionary<string, JsonSchemaDefinition> _completeSchemaCache = new();
        
        // Vertical type prefix resolution - consumer configurable
        private static readonly ConcurrentDictionary<string, string> _verticalTypePrefixes = new();
        
        // Type aliases - maps alias names to canonical type names (consumer configurable)
        private static readonly ConcurrentDictionary<string, string> _typeAliases = new();

        /// <summary>
        /// Registers a type with its schema, collection resolver, and type names.
        /// Consumers must explicitly call this method during initialization.
        /// </summary>
        /// <param name="typeName">Primary type name for the type (e.g., "point", "entity", "column")</param>
        /// <param name="type">The C# type being registered</param>
        /// <param name="schema">JSON schema information for the type</param>
        /// <param name="collectionResolver">Function to resolve collections from context given this type (can be null)</param>
        /// <param name="category">Optional category override for grouping</param>
        /// <param name="aliases">Optional alternative type names that map to this type</param>
        /// <example>
        /// TypeRegistry.RegisterType("point", typeof(Point3d), schema, null); // No collections
        /// TypeRegistry.RegisterType("line", typeof(Line), schema, ctx =&gt; db.LineIds, "AutoCAD_Entities");
        /// TypeRegistry.RegisterType("model", typeof(ModelSpaceDefinition), schema, ctx =&gt; db.BlockTableRecordIds, "Blocks");
        /// TypeRegistry.RegisterType("blockdef", typeof(BlockDefinitionInfo), schema, ctx =&gt; db.BlockTableRecordIds, "Blocks", "block");
        /// </example>
        public static void RegisterType(string typeName, Type type, JsonSchemaDefinition schema, 
            Func<object, IEnumerable<object>>? collectionResolver, string? category = null, params string[] aliases)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("Type name cannot be null or empty", nameof(typeName));
            if (type == null)
                throw new ArgumentNullException(nameof(type), "Type cannot be null");
            if (schema == null)
                throw new ArgumentNullException(nameof(schema), "Schema cannot be null");
                
            typeName = typeName.ToLowerInvariant();
            // The caller's schema object is changed in place and stored as given, not copied, so
            // later edits to it by the caller show up in the registry.
            schema.Type = type;
            
            if (!string.IsNullOrEmpty(category))
            {
                schema.Category = category;
            }
            
            // Store complete type information by primary type name
            _allSchemas[typeName] = schema;
            // One CLR type maps to a single name, so registering the same Type under a second name
            // leaves only the last name for GetTypeNames.
            _allObjectTypes[type] = typeName;
            // A null resolver is stored on purpose, so the name stays known but counts as
            // non-queryable; GetAvailableTypeNames, the description builders and IsValidType all
            // skip null values.
            _collectionResolvers[typeName] = collectionResolver!;
            
            // Register aliases if provided
            if (aliases != null && aliases.Length > 0)
            {
                foreach (var alias in aliases)
                {
                    if (!string.IsNullOrWhiteSpace(alias))
                    {
                        var normalizedAlias = alias.ToLowerInvariant();
                        // An alias that is registered again silently points to the newest
                        // canonical name.
                        _typeAliases[normalizedAlias] = typeName;
                    }
                }
            }
        }
        
        /// <summary>
        /// Unregisters a previously registered type from the registry.
        /// This is primarily used by injection providers in tests to clean up injected types.
        /// </summary>
        /// <param name="typeName">Type name to unregister</param>
        /// <exception cref="ArgumentException">Thrown when typeName is null or empty</exception>
        public static void UnregisterType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("Type name cannot be null or empty", nameof(typeName));
                
            typeName = typeName.ToLowerInvariant();
            
            // Remove from all collections
            _allSchemas.TryRemove(typeName, out var schema);
            _collectionResolvers.TryRemove(typeName, out _);
            // Schemas of derived types were flattened with this type's fields and stay cached;
            // only this name's entry is removed.
            _completeSchemaCache.TryRemove(typeName, out _);
            
            if (schema?.Type != null)
            {
                _allObjectTypes.TryRemove(schema.Type, out _);
            }
        }

        /// <summary>
        /// Wraps an existing collection resolver with additional logic while preserving the original.
        /// This allows extensible collection resolution without hard-coded concatenation chains.
        /// </summary>
        /// <param name="typeName">Type name to wrap resolver for</param>
        /// <param name="wrapper">Function that receives context and original results, returns enhanced results</param>
        /// <exception cref="ArgumentException">Thrown when typeName is null or empty</exception>
        /// <example>
        /// TypeRegistry.WrapCollectionResolver("point", (ctx, original) => 
        ///     original.Concat(FindInjectedPoints(ctx)));
        /// </example>
        public static void WrapCollectionResolver(string typeName, 
            Func<object, IEnumerable<object>, IEnumerable<object>> wrapper)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("Type name cannot be null or empty", nameof(typeName));
            
            typeName = typeName.ToLowerInvariant();
            
            // Get existing resolver (might be null if type has no collections)
            if (!_allSchemas.ContainsKey(typeName))
                throw new InvalidOperationException($"Cannot wrap resolver for type '{typeName}' - type not found.");
            
            // The indexer throws KeyNotFoundException if the resolver entry was removed after the
            // schema check, and a null previous resolver is treated as an empty result in the
            // closure below.
            var previous = _collectionResolvers[typeName];
            
            // Replace with wrapped version
            _collectionResolvers[typeName] = context =>
            {
                // Get original results (empty if no previous resolver)
                var originalResults = previous?.Invoke(context) ?? Enumerable.Empty<object>();
                
                // Apply wrapper to enhance results
                return wrapper(context, originalResults);
            };
        }

        /// <summary>
        /// Extends an existing type by merging additional schema fields and properties with the base type
        /// </summary>
        /// <param name="typeName">Existing type name to extend (must already be registered)</param>
        /// <param name="extensionSchema">Additional schema to merge with the base type</param>
        /// <exception cref="ArgumentException">Thrown when typeName is null or empty</exception>
        /// <exception cref="ArgumentNullException">Thrown when extensionSchema is null</exception>
        /// <exception cref="InvalidOperationException">Thrown when the base type is not registered</exception>
        /// <example>
        /// // Extend the existing "blockdef" type with external reference fields
        /// var extensionSchema = new JsonSchemaDefinition { Fields = extRefFields };
        /// TypeRegistry.ExtendType("blockdef", extensionSchema);
        /// </example>
        public static void ExtendType(string typeName, JsonSchemaDefinition extensionSchema)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("Type name cannot be null or empty", nameof(typeName));
            if (extensionSchema == null)
                throw new ArgumentNullException(nameof(extensionSchema), "Extension schema cannot be null");
                
            typeName = typeName.ToLowerInvariant();
            
            // Ensure the base type exists
            if (!_allSchemas.TryGetValue(typeName, out var baseSchema))
                throw new InvalidOperationException($"Cannot extend type '{typeName}' - base type not found. Register the base type first using RegisterType.");
            
            // Get the existing schema
            var mergedSchema = MergeSchemas(baseSchema, extensionSchema);
            
            // Update the registry with the merged schema
            _allSchemas[typeName] = mergedSchema;
            
            // Clear any cached complete schemas since the base schema changed
            _completeSchemaCache.TryRemove(typeName, out _);
        }
        
        /// <summary>
        /// Merges a base schema with an extension schema, combining all fields and properties
        /// </summary>
        /// <param name="baseSchema">The original schema</param>
        /// <param name="extensionSchema">The extension schema to merge</param>
        /// <returns>A new merged schema containing fields from both schemas</returns>
        private static JsonSchemaDefinition MergeSchemas(JsonSchemaDefinition baseSchema, JsonSchemaDefinition extensionSchema)
        {
            var merged = new JsonSchemaDefinition
            {
                Type = baseSchema.Type, // Preserve the original type
                Description = extensionSchema.Description ?? baseSchema.Description,
                BaseTypes = baseSchema.BaseTypes, // Preserve base types
                Category = extensionSchema.Category ?? baseSchema.Category,
                DiscriminatorField = extensionSchema.DiscriminatorField ?? baseSchema.DiscriminatorField,
                ConditionalFields = extensionSchema.ConditionalFields ?? baseSchema.ConditionalFields
            };
            
            // Merge Fields arrays
            var mergedFields = new List<JsonFieldDefinition>();
            if (baseSchema.Fields != null)
                mergedFields.AddRange(baseSchema.Fields);
            if (extensionSchema.Fields != null)
                mergedFields.AddRange(extensionSchema.Fields);
            
            // GroupBy keeps first-seen order and Last() picks the later entry, so an extension
            // field with the same name (ignoring case) replaces the base one; e.g. base "Name"
            // plus extension "name" gives the extension's definition.
            merged.Fields = mergedFields
                .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last()) // Take the extension version if duplicates exist
                .OrderBy(f => f.Name)
                .ToArray();
                
            // Merge Levels arrays  
            var mergedLevels = new List<JsonLevelDefinition>();
            if (baseSchema.Levels != null)
                mergedLevels.AddRange(baseSchema.Levels);
            if (extensionSchema.Levels != null)
                mergedLevels.AddRange(extensionSchema.Levels);
                
            // Levels are deduplicated by path but not sorted here; BuildCompleteSchema sorts them
            // by depth then path.
            merged.Levels = mergedLevels
                .GroupBy(l => l.Path, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last()) // Take the extension version if duplicates exist
                .ToArray();
                
            // Merge WritableFields arrays (deduplicated)
            var mergedWritableFields = new List<string>();
            if (baseSchema.WritableFields != null)
                mergedWritableFields.AddRange(baseSchema.WritableFields);
            if (extensionSchema.WritableFields != null)
                mergedWritableFields.AddRange(extensionSchema.WritableFields);
                
            // Distinct keeps the first spelling among case variants, so a base "Color" wins over
            // an extension "color".
            merged.WritableFields = mergedWritableFields
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f)
                .ToArray();
            
            return merged;
        }

        /// <summary>
        /// Builds a complete type schema by combining all fields from the type and its inheritance chain
        /// </summary>
        /// <param name="typeName">Type name to build complete schema for</param>
        /// <returns>Complete schema with all inherited fields, or null if type not found</returns>
        private static JsonSchemaDefinition? BuildCompleteSchema(string typeName)
        {
            if (!_allSchemas.ContainsKey(typeName))
                return null;
                
            var baseSchema = _allSchemas[typeName];
            // The chain already ends with typeName itself, so this type's own fields are added
            // twice: once in the loops below and once after them.
            var inheritanceChain = GetInheritanceChain(typeName);
            
            // Collect all fields from the inheritance chain
            var allFields = new List<JsonFieldDefinition>();
            // Walking the chain in order puts the root base first and the most derived type
            // last; since Last() wins below, a nearer type's definition overrides a same-named
            // field from a further base, while the type's own fields, appended after the loop,
            // still win over all of them.
            foreach (var baseType in inheritanceChain) // Start from the root base type
            {
                if (_allSchemas.ContainsKey(baseType))
                {
                    allFields.AddRange(_allSchemas[baseType]?.Fields ?? Array.Empty<JsonFieldDefinition>());
                }
            }
            
            // Add the specific fields for this type (these override base type fields with same name)
            allFields.AddRange(baseSchema.Fields ?? Array.Empty<JsonFieldDefinition>());
            
            // Remove duplicates (specific type fields override base fields)
            var uniqueFields = allFields
                .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last()) // Take the most specific (last) definition
                .OrderBy(f => f.Name)
                .ToArray();
            
            // Apply similar logic for Levels arrays
            var allLevels = new List<JsonLevelDefinition>();
            foreach (var baseType in inheritanceChain) // Start from the root base type
            {
                if (_allSchemas.ContainsKey(baseType))
                {
                    allLevels.AddRange(_allSchemas[baseType].Levels ?? Array.Empty<JsonLevelDefinition>());
                }
            }
            
            // Add the specific levels for this type (these override base type levels with same path)
            allLevels.AddRange(baseSchema.Levels ?? Array.Empty<JsonLevelDefinition>());
            
            // Remove duplicates (specific type levels override base levels) and sort by depth then path
            var uniqueLevels = allLevels
                .GroupBy(l => l.Path, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last()) // Take the most specific (last) definition
                .OrderBy(l => l.Depth)
                .ThenBy(l => l.Path)
                .ToArray();
            
            // Collect all writable fields from the inheritance chain
            var allWritableFields = new List<string>();
            foreach (var baseType in inheritanceChain.AsEnumerable().Reverse()) // Start from the most derived type
            {
                if (_allSchemas.ContainsKey(baseType))
                {
                    allWritableFields.AddRange(_allSchemas[baseType]?.WritableFields ?? Array.Empty<string>());
                }
            }
            
            // Add the specific writable fields for this type
            allWritableFields.AddRange(baseSchema.WritableFields ?? Array.Empty<string>());
            
            // Remove duplicates and sort
            var uniqueWritableFields = allWritableFields
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f)
                .ToArray();
            
            // Return complete schema without BaseTypes (flattened)
            return new JsonSchemaDefinition
            {
                Type = baseSchema.Type,
                Description = baseSchema.Description,
                Fields = uniqueFields,
                Levels = uniqueLevels,
                WritableFields = uniqueWritableFields,
                Category = baseSchema.Category,
                DiscriminatorField = baseSchema.DiscriminatorField,
                ConditionalFields = baseSchema.ConditionalFields,
                // BaseTypes intentionally omitted for flatten
            };
        }
        
        /// <summary>
        /// Gets the inheritance chain for a type by walking up through BaseTypes
        /// </summary>
        /// <param name="typeName">Type name to get inheritance chain for</param>
        /// <returns>Array of type names in inheritance order (base types first, the type itself last)</returns>
        private static string[] GetInheritanceChain(string typeName)
        {
            var chain = new List<string>();
            // The visited set stops cycles in BaseTypes, e.g. a→b→a, and also keeps a shared base
            // in a diamond from appearing twice.
            var visited = new HashSet<string>(); // Prevent infinite loops
            
            CollectInheritanceChain(typeName, chain, visited);
            return chain.ToArray();
        }
        
        /// <summary>
        /// Recursively collects inheritance chain
        /// </summary>
        private static void CollectInheritanceChain(string typeName, List<string> chain, HashSet<string> visited)
        {
            // Base names with no schema are skipped, so an unknown base type simply drops out of
            // the chain rather than failing.
            if (visited.Contains(typeName) || !_allSchemas.ContainsKey(typeName))
                return;
                
            visited.Add(typeName);
            var schema = _allSchemas[typeName];
            
            // First recursively process base types
            if (schema.BaseTypes != null)
            {
                foreach (var baseType in schema.BaseTypes)
                {
                    // Recursion depth grows with the length of the base chain; base types listed
                    // first end up earlier in the chain.
                    CollectInheritanceChain(baseType, chain, visited);
                }
            }
            
            // Then add this type (after its base types to get correct inheritance order)
            chain.Add(typeName);
        }

        /// <summary>
        /// Gets complete schema definition for a registered type, including all inherited fields
        /// </summary>
        /// <param name="typeName">Type name to get schema for</param>
        /// <returns>Complete schema with all inherited fields, or null if not found</returns>
        public static JsonSchemaDefinition? GetSchemaDefinition(string typeName)
        {
            // Names are stored lower-case.
            typeName = typeName.ToLowerInvariant();
            // Check cache first
            if (_completeSchemaCache.TryGetValue(typeName, out var cachedSchema))
            {
                return cachedSchema;
            }
            
            // Build complete schema by combining inherited fields
            var completeSchema = BuildCompleteSchema(typeName);
            if (completeSchema == null)
            {
                return null;
            }
            
            // Cache the built schema
            _completeSchemaCache[typeName] = completeSchema;
            return completeSchema;
        }

        /// <summary>
        /// Discovers available types and their schemas
        /// </summary>
        /// <param name="filters">Optional filters by category or type name</param>
        /// <param name="includeSchemas">Whether to include detailed schema information</param>
        /// <returns>JSON string with type information</returns>
        public static string DescribeTypes(string[]? filters = null, bool includeSchemas = false)
        {
            try
            {
                var result = GetHierarchicalTypeStructure(filters, includeSchemas);
                return JsonSerializer.Serialize(result);
            }
            catch (Exception ex)
            {
                // Any failure becomes a JSON object with an error message, so callers always get
                // JSON rather than an exception.
                return JsonSerializer.Serialize(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Gets all registered type names
        /// </summary>
        /// <returns>Array of available type names</returns>
        public static string[] GetAvailableTypeNames()
        {
            return _collectionResolvers
                .Where(item => item.Value != null)  // Only include queryable types
                .Select(item => item.Key)
                .OrderBy(name => name.Contains('_') ? 1 : 0)  // CORE/Generic types first (no underscore)
                .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Generates the description for discover_autocad_types tool with available types grouped by category
        /// </summary>
        /// <returns>Formatted description string with available types and examples</returns>
        public static string GetDiscoverAutoCADTypesDescription()
        {
            var allTypes = _collectionResolvers
                .Where(item => item.Value != null)  // Only queryable types
                .Select(item => item.Key)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            
            // Get vertical prefixes for processing
            var verticalPrefixes = _verticalTypePrefixes.ToArray();
            
            // Categorize types dynamically based on registered vertical prefixes
            var coreTypes = allTypes.Where(t => 
                !verticalPrefixes.Any(p => t.StartsWith(p.Key, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            
            var groupedTypes = verticalPrefixes.ToDictionary(
                kvp => kvp.Key,
                kvp => allTypes.Where(t => t.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase))
                              .Select(t => t.Substring(kvp.Key.Length))
                              .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                              .ToList()
            );
            
            // Head types: generic types first, then AutoCAD types
            var headCore = coreTypes.Where(t => t == "entity" || t == "drawing");
            var headAutocad = coreTypes.Where(t => t != "entity" && t != "drawing");
            
            var verticalTypeLines = new List<string>();
            foreach (var vp in verticalPrefixes.OrderBy(p => p.Key))
            {
                var prefix = vp.Key;
                var label = vp.Value;
                var types = groupedTypes[prefix];
                if (types.Any())
                    verticalTypeLines.Add($"{label} (prefix \"{prefix}\"): {string.Join(", ", types)}");
            }
            
            var description = "Discover types and schemas. ALWAYS call BEFORE query/check/update (unless schemas already known).\n\n";
            description += "AVAILABLE TYPES:\n";
            description += $"Core: {string.Join(", ", headCore)}\n";
            description += $"AutoCAD: {string.Join(", ", headAutocad)}\n";
            foreach (var line in verticalTypeLines)
                description += line + "\n";
            
            description += "\nUsage: types=[";
            var exampleParts = new List<string>();
            var examplesHead = headAutocad.ToList();
            exampleParts.AddRange(examplesHead.Take(2).Select(t => $"\"{t}\""));
            // verticalPrefixes[0] is the first item in the dictionary snapshot, which is not
            // necessarily the first prefix after the ordered listing above.
            if (verticalPrefixes.Any() && groupedTypes[verticalPrefixes[0].Key].Any())
            {
                var firstPrefix = verticalPrefixes[0].Key;
                var verticalExamples = groupedTypes[firstPrefix].Take(2);
                // The examples put the prefix back onto the stripped names so they can be passed
                // as types directly.
                exampleParts.AddRange(verticalExamples.Select(t => $"\"{firstPrefix}{t}\""));
            }
            description += string.Join(",", exampleParts);
            description += "]\n\n";
            description += "RETURNS schemas with:\n";
            description += "• queryable: true if type can be queried\n";
            description += "• baseTypes: inheritance chain (schemas only have type-specific fields, follow baseTypes for complete set)\n";
            description += "• fields: [\"name\",\"type\"] or [\"name\",\"type\",\"description\"]\n";
            description += "• types: boolean, number, string, array[number], object{...}\n";
            description += "• discriminatorField: field determining which conditionalFields apply\n";
            description += "• conditionalFields: {\"value1\":[\"field1\"],\"value2\":[\"field2\"]} - only applicable fields appear in results based on discriminator value\n\n";
            description += "💡 EXTERNAL REFERENCES (xrefs): MUST discover ALL - blockdefinition, dgnunderlaydefinition, dwfunderlaydefinition, pdfunderlaydefinition, rasterimagedefinition, pointclouddefinitionex, datalinkdefinition.\n\n";
            // The warning glyph plus U+FE0F asks for the emoji form of the sign.
            description += "⚠\uFE0F Unlisted types cannot be queried";

            // Add prefix requirement notes dynamically
            foreach (var vp in verticalPrefixes.OrderBy(p => p.Key))
            {
                var prefix = vp.Key;
                var label = vp.Value;
                if (groupedTypes[prefix].Any())
                    description += $"\n⚠\uFE0F {label} types need \"{prefix}\" prefix";
            }

            return description;
        }

        /// <summary>
        /// Gets hierarchical structure of types grouped by category
        /// </summary>
        private static object GetHierarchicalTypeStructure(string[]? filters, bool includeSchemas = false)
        {
            // Phase 1: Get all registered types
            var grouped = new Dictionary<string, List<object>>();
            var allTypeNames = _collectionResolvers
                .Where(item => item.Value != null)  // Only include queryable types
                .Select(item => item.Key)
                .ToArray();

            // Phase 2: Build full set of types to include (with inheritance closure)
            HashSet<string>? typesToInclude = null;
            if (filters != null && filters.Length > 0)
            {
                // Phase 2: Expand aliases first, then resolve to canonical type names
                var expandedFilters = ExpandAliases(filters);
                // Filters that match nothing are dropped; only an empty result, after inheritance
                // closure, produces the error object.
                typesToInclude = BuildClosureSet(allTypeNames, expandedFilters);
                
                // If no types found, return error message
                if (typesToInclude.Count == 0)
                {
                    return new 
                    { 
                        error = $"No types matched: {string.Join(", ", filters)}. Use exact type names from AVAILABLE TYPES list in tool description."
                    };
                }
            }

            // Phase 3: Filter while preserving derived labels
            foreach (var typeName in typesToInclude ?? allTypeNames.ToHashSet())
            {
                // Get description
                var description = _allSchemas.TryGetValue(typeName, out var schemaForDesc) 
                    ? schemaForDesc.Description : null;
                
                var category = "Other";
                // Every name here comes from _collectionResolvers, and a name is always added to
                // both dictionaries together, so the schema lookup succeeds unless a type is
                // unregistered between the two reads.
                if (!string.IsNullOrEmpty(schemaForDesc!.Category))
                {
                    category = schemaForDesc.Category;
                }
                
                // Build inheritance chain for this type
                var inheritanceChain = GetInheritanceChain(typeName);
                // The chain is base-first, so reversing gives nearest base first, e.g. [entity,
                // curve, line] becomes baseTypes [curve, entity] for line.
                var baseTypesOnly = inheritanceChain
                    .Where(t => t != typeName)  // Exclude the type itself
                    .Reverse()  // Most derived to base order
                    .ToArray();
                
                bool hasCollectionResolver = _collectionResolvers.ContainsKey(typeName) && 
                    _collectionResolvers[typeName] != null;
                
                object typeInfo;
                if (includeSchemas)
                {
                    // Include full schema details
                    var schema = _allSchemas.TryGetValue(typeName, out var retrievedSchema) ? retrievedSchema : null;
                    
                    typeInfo = new
                    {
                        name = typeName,
                        queryable = hasCollectionResolver,
                        baseTypes = baseTypesOnly,
                        schema = schema
                    };
                }
                else
                {
                    typeInfo = new
                    {
                        name = typeName,
                        description = description,
                        queryable = hasCollectionResolver,
                        baseTypes = baseTypesOnly
                    };
                }

                // Add to category group
                if (!grouped.ContainsKey(category))
                {
                    grouped[category] = new List<object>();
                }
                grouped[category].Add(typeInfo);
            }

            // Phase 4: Build final result with CORE first, then others
            var result = new Dictionary<string, object>();
            
            // Add CORE first (no underscores)
            foreach (var kvp in grouped.OrderBy(x => x.Key.Contains('_') ? 1 : 0).ThenBy(x => x.Key))
            {
                var sortedTypes = kvp.Value
                    .OrderBy(t => (string)((dynamic)t).name.ToString(), StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                result[kvp.Key.ToLowerInvariant()] = sortedTypes;
            }

            return new { types = result };

        }

        /// <summary>
        /// Registers a generic type that doesn't belong to any specific domain.
        /// Used for core types like "point", "entity", etc.
        /// </summary>
        /// <param name="typeName">Type name (e.g., "point", "entity")</param>
        /// <param name="type">Type being registered</param>
        /// <param name="schema">JSON schema information</param>
        /// <param name="collectionResolver">Function to resolve collections, can be null</param>
        public static void RegisterGenericType(
            string typeName,
            Type type,
            JsonSchemaDefinition schema,
            Func<object, IEnumerable<object>>? collectionResolver)
        {
            RegisterType(typeName, type, schema, collectionResolver, "Generic");
        }

        /// <summary>
        /// Registers an AutoCAD entity type for queryable entities
        /// </summary>
        /// <param name="typeName">Type name (e.g., "line", "circle", "polyline")</param>
        /// <param name="type">AutoCAD entity type being registered</param>
        /// <param name="schema">JSON schema information</param>
        /// <param name="collectionResolver">Function to resolve entities from context</param>
        public static void RegisterAutoCADEntityType(
            string typeName,
            Type type,
            JsonSchemaDefinition schema,
            Func<object, IEnumerable<object>> collectionResolver)
        {
            RegisterType(typeName, type, schema, collectionResolver, "AutoCAD_Entities");
        }

        /// <summary>
        /// Registers an AutoCAD table record type (layers, block references, block definitions)
        /// </summary>
        /// <param name="typeName">Type name (e.g., "layer", "blockreference", "blockdefinition")</param>
        /// <param name="type">Table record type being registered</param>
        /// <param name="schema">JSON schema information</param>
        /// <param name="collectionResolver">Function to resolve records from context</param>
        public static void RegisterTableRecordType(
            string typeName,
            Type type,
            JsonSchemaDefinition schema,
            Func<object, IEnumerable<object>> collectionResolver)
        {
            RegisterType(typeName, type, schema, collectionResolver, "Table_Records");
        }

        /// <summary>
        /// Checks if an object type is registered in the type registry
        /// </summary>
        /// <param name="type">Type to check</param>
        /// <returns>True if type is registered</returns>
        public static bool IsTypeRegistered(Type type)
        {
            return _allObjectTypes.ContainsKey(type);
        }
        
        /// <summary>
        /// Determines if one type is the same as or derived from another type based on inheritance chain.
        /// Uses the registry's type hierarchy instead of C#'s runtime IsAssignableFrom.
        /// </summary>
        /// <param name="derivedTypeName">The derived type name to check</param>
        /// <param name="baseTypeName">The base type name to check against</param>
        /// <returns>True if derivedTypeName is the same as or derived from baseTypeName</returns>
        public static bool IsTypeOrDerivedFrom(string derivedTypeName, string baseTypeName)
        {
            // Direct match - same type
            if (string.Equals(derivedTypeName, baseTypeName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            
            // Check inheritance chain using registry's type definitions
            var inheritanceChain = GetInheritanceChain(derivedTypeName.ToLowerInvariant());
            return inheritanceChain.Any(t => 
                string.Equals(t, baseTypeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets all type names for a given .NET type (works for interfaces and base types)
        /// </summary>
        /// <param name="type">.NET type to look up</param>
        /// <returns>Array of registered type names</returns>
        public static string[] GetTypeNames(Type type)
        {
            var names = new List<string>();
            
            // Check direct registration
            var directType = type;
            // Walks the CLR base-class chain only, nearest class first, so interfaces are never
            // matched and the first name belongs to the most derived registered class.
            while (directType != null)
            {
                if (_allObjectTypes.TryGetValue(directType, out var typeName))
                {
                    names.Add(typeName);
                }
                directType = directType.BaseType;
            }
            
            return names.ToArray();
        }

        
        /// <summary>
        /// Registers a vertical type prefix for dynamic parsing
        /// </summary>
        /// <param name="prefix">Type name prefix (e.g., "cad_")</param>
        /// <param name="displayName">Human-readable name for display/logging (e.g., "AutoCAD types")</param>
        public static void AddVerticalTypePrefix(string prefix, string displayName)
        {
            // A blank prefix is ignored without error, while a blank display name throws.
            if (string.IsNullOrWhiteSpace(prefix))
                return;
                
            if (string.IsNullOrWhiteSpace(displayName))
                throw new ArgumentException("Display name cannot be null or empty", nameof(displayName));
                
            var normalizedPrefix = prefix.ToLowerInvariant();
            _verticalTypePrefixes[normalizedPrefix] = displayName;
        }

        /// <summary>
        /// Expands aliases to include both alias and canonical type names (case insensitive)
        /// </summary>
        private static string[] ExpandAliases(string[] filters)
        {
            if (filters == null || filters.Length == 0)
                return filters ?? Array.Empty<string>();

            var expanded = new List<string>();
            
            foreach (var filter in filters)
            {
                // Always include the original filter
                expanded.Add(filter);
                
                // If this is an alias, also include the canonical type name
                var normalizedFilter = filter.ToLowerInvariant();
                if (_typeAliases.TryGetValue(normalizedFilter, out var canonicalType))
                {
                    expanded.Add(canonicalType);
                }
            }
            
            return expanded.ToArray();
        }
        
        /// <summary>
        /// Removes vertical prefix dynamically based on registered prefixes
        /// </summary>
        private static string RemoveVerticalPrefix(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return input;
                
            var normalized = input.ToLowerInvariant();
            
            // Check against all registered vertical prefixes dynamically
            lock (_verticalTypePrefixes)
            {
                foreach (var prefix in _verticalTypePrefixes.Keys)
                {
                    // The first matching prefix wins, and dictionary order is not defined, so
                    // overlapping prefixes such as "c_" and "cad_" can strip either.
                    if (normalized.StartsWith(prefix))
                    {
                        var withoutPrefix = normalized.Substring(prefix.Length);
                        // Handle edge case where prefix doesn't end with underscore
                        if (!prefix.EndsWith("_") && withoutPrefix.StartsWith("_"))
                            withoutPrefix = withoutPrefix.Substring(1);
                        return withoutPrefix;
                    }
                }
            }
            
            return normalized;
        }
        
        /// <summary>
        /// Checks if a filter is just a vertical prefix dynamically
        /// </summary>
        private static bool IsVerticalPrefix(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return false;
                
            var trimmed = filter.ToLowerInvariant();
            if (trimmed.EndsWith("_"))
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
                
            // Check dynamically registered prefixes
            lock (_verticalTypePrefixes)
            {
                foreach (var registeredPrefix in _verticalTypePrefixes.Keys)
                {
                    // Match if the filter is contained within the registered prefix
                    if (registeredPrefix.Contains(trimmed))
                        return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Gets all type names for an object instance (works for base types)
        /// </summary>
        /// <param name="obj">Object to check</param>
        /// <returns>Array of registered type names</returns>
        public static string[] GetTypeNames(object obj)
        {
            if (obj == null)
                return Array.Empty<string>();
            return GetTypeNames(obj.GetType());
        }
        
        /// <summary>
        /// Builds a full set of types to include based on filters with inheritance closure
        /// </summary>
        private static HashSet<string> BuildClosureSet(string[] allTypes, string[] filters)
        {
            var typesToInclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var filterSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            // Phase 1: Find all direct matching types for each filter
            foreach (var filter in filters)
            {
                foreach (var typeName in allTypes)
                {
                    bool shouldInclude = false;
                    
                    // Exact match
                    if (string.Equals(typeName, filter, StringComparison.OrdinalIgnoreCase))
                    {
                        shouldInclude = true;
                    }
                    // Match without vertical prefix
                    else if (typeName.Contains('_') && !filter.Contains('_'))
                    {
                        var withoutPrefix = RemoveVerticalPrefix(typeName);
                        if (string.Equals(withoutPrefix, filter, StringComparison.OrdinalIgnoreCase))
                        {
                            shouldInclude = true;
                        }
                    }
                    
                    if (shouldInclude)
                    {
                        filterSet.Add(typeName);
                    }
                }
            }
            
            // Phase 2: Add inheritance closure (include all parent types)
            foreach (var filteredType in filterSet)
            {
                typesToInclude.Add(filteredType);
                
                // Add inheritance chain (all parent types)
                var inheritanceChain = GetInheritanceChain(filteredType);
                // The chain includes the filtered type itself, which is already in the set, so
                // adding it again does nothing.
                foreach (var baseType in inheritanceChain)
                {
                    typesToInclude.Add(baseType);
                }
            }
            
            return typesToInclude;
        }

        /// <summary>
        /// Sorts types array by inheritance hierarchy - base types come before derived types
        /// </summary>
        public static string[] GetSortedTypes(string[] types)
        {
            if (types == null || types.Length == 0)
                return Array.Empty<string>();

            var sortedTypes = new string[types.Length];
            Array.Copy(types, sortedTypes, types.Length);
            
            // Sort using inheritance comparer - base types come first
            Array.Sort(sortedTypes, new InheritanceComparer());
            
            return sortedTypes;
        }

        /// <summary>
        /// Inheritance-aware comparer that orders types from base to derived
        /// </summary>
        private class InheritanceComparer : IComparer<string>
        {
            public int Compare(string? x, string? y)
            {
                if (x == y) return 0;
                if (x == null) return 1;
                if (y == null) return -1;

                var xLower = x.ToLowerInvariant();
                var yLower = y.ToLowerInvariant();

                // Check if x is a base type of y (x < y)
                if (IsTypeInheritedFrom(xLower, yLower))
                    return -1;

                // Check if y is a base type of x (x > y) 
                if (IsTypeInheritedFrom(yLower, xLower))
                    return 1;

                // No inheritance relationship - sort by chain depth, then alphabetically
                var depthCompare = GetInheritanceChain(xLower).Length.CompareTo(GetInheritanceChain(yLower).Length);
                if (depthCompare != 0) return depthCompare;
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }

            private static bool IsTypeInheritedFrom(string derivedType, string baseType)
            {
                // The schema is only read to check that the type exists; an unknown derived name
                // never counts as inheriting.
                if (!_allSchemas.TryGetValue(derivedType, out var schema))
                    return false;

                return GetInheritanceChain(derivedType)
                    .Any(type => string.Equals(type, baseType, StringComparison.OrdinalIgnoreCase) && 
                                 !string.Equals(type, derivedType, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Determines which registered type an object actually is from a given list of types
        /// </summary>
        /// <param name="obj">Object to identify</param>
        /// <param name="types">Array of type strings to check against (e.g., ["point", "line"])</param>
        /// <returns>The matching type name or empty string if no match</returns>
        public static string DetermineObjectType(object obj, string[] types)
        {
            var objTypes = GetTypeNames(obj);
            // The order of the caller's list decides the result, not the order of the object's
            // names; e.g. types ["entity","line"] returns "entity" for a line.
            foreach (var type in types)
            {
                foreach (var objType in objTypes)
                {
                    if (string.Equals(objType, type, StringComparison.OrdinalIgnoreCase))
                        return type;
                }
            }
            return string.Empty;
        }
        
        /// <summary>
        /// Determines which registered type an object actually is
        /// </summary>
        /// <param name="obj">Object to identify</param>
        /// <returns>Registered type name dynamically resolved from actual object type</returns>
        public static string DetermineObjectType(object? obj)
        {
            if (obj == null)
                return "object";
                
            var types = GetTypeNames(obj);
            if (types.Length == 0)
                return obj.GetType().Name; // Fallback to actual type name if not registered
            
            // The first name belongs to the most derived registered CLR class.
            return types[0];
        }
        
        /// <summary>
        /// Resolves collections for a given context (document/database) and type
        /// </summary>
        /// <param name="context">Context object (IPoint, IDrawing, etc.)</param>
        /// <param name="typeName">Type name to resolve collections for</param>
        /// <returns>Collection of objects for the specified type and context</returns>
        /// <exception cref="ArgumentException">Thrown when typeName is null or empty</exception>
        /// <exception cref="KeyNotFoundException">Thrown when no resolver is registered for the type</exception>
        public static IEnumerable<object> ResolveCollection(object context, string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                throw new ArgumentException("Type name cannot be null or empty", nameof(typeName));
            
            typeName = typeName.ToLowerInvariant();
            
            // Check if we have a resolver for this type
            if (_collectionResolvers.TryGetValue(typeName, out var resolver))
            {
                // Invoke the resolver and return non-null result
                var result = resolver?.Invoke(context);
                return result ?? Enumerable.Empty<object>();
            }
            
            // No resolver found for this type
            throw new KeyNotFoundException($"No collection resolver registered for type '{typeName}'");
        }

        /// <summary>
        /// Checks if a type name is a valid registered type
        /// </summary>
        /// <param name="typeName">Type name to validate</param>
        /// <returns>True if type is registered and available</returns>
        public static bool IsValidType(string? typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return false;
                
            var availableTypes = GetAvailableTypeNames();
            return availableTypes.Any(t => string.Equals(t, typeName, StringComparison.OrdinalIgnoreCase));
        }
        
        /// <summary>
        /// Validates if field names exist for a given type
        /// </summary>
        /// <param name="typeName">Type name to validate against</param>
        /// <param name="fieldNames">Field names to validate</param>
        /// <param name="checkWritableOnly">If true, only validates writable fields for updates. If false, validates all fields for queries.</param>
        /// <returns>True if all field names exist for the type or if no fields specified</returns>
        public static bool AreValidFields(string typeName, string[]? fieldNames, bool checkWritableOnly = false)
        {
            if (fieldNames == null || fieldNames.Length == 0)
                return true; // No fields to validate
            
            var schema = GetSchemaDefinition(typeName);
            if (schema == null)
                return false;

            // Get valid field names based on operation type
            string[]? validFields = checkWritableOnly 
                ? schema.WritableFields  // For updates: only writable fields
                : schema.Fields?.Select(f => f.Name).ToArray();  // For queries: all fields
            
            if (validFields == null)
                return false;
            
            // All requested fields must be in the valid fields list for the operation type
            return fieldNames.All(fieldName => 
                validFields.Any(vf => string.Equals(vf, fieldName, StringComparison.OrdinalIgnoreCase)));
        }
        
        /// <summary>
        /// Validates if level paths exist for a given type
        /// </summary>
        /// <param name="typeName">Type name to validate against</param>
        /// <param name="levelPaths">Level paths to validate (e.g., ["unit.inventory", "warehouse.location"])</param>
        /// <returns>True if all level paths exist in the type's schema or if no levels specified</returns>
        public static bool AreValidLevels(string typeName, string[]? levelPaths)
        {
            if (levelPaths == null || levelPaths.Length == 0)
                return true; // No level to validate
            
            var schema = GetSchemaDefinition(typeName);
            // A type with no levels rejects any non-empty level list rather than ignoring it.
            if (schema?.Levels == null)
                return false; // No level schema defined

            // Get valid level paths from the schema
            var validLevels = schema.Levels.Select(l => l.Path).ToArray();
            
            // All requested level paths must be in the valid levels list
            return levelPaths.All(levelPath => 
                validLevels.Any(vl => string.Equals(vl, levelPath, StringComparison.OrdinalIgnoreCase)));
        }
        

        
        /// <summary>
        /// Gets simple type name from .NET type for schema generation
        /// </summary>
        /// <param name="type">.NET type</param>
        /// <returns>Simple JSON schema type name</returns>
        private static string GetSimpleTypeName(Type type)
        {
            // Handle nullable types
            var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
            
            if (underlyingType == typeof(string)) return "string";
            if (underlyingType == typeof(int)) return "integer";
            if (underlyingType == typeof(long)) return "integer";
            if (underlyingType == typeof(double)) return "number";
            if (underlyingType == typeof(float)) return "number"; 
            if (underlyingType == typeof(decimal)) return "number";
            if (underlyingType == typeof(bool)) return "boolean";
            if (underlyingType == typeof(DateTime)) return "datetime";
            if (underlyingType == typeof(Guid)) return "guid";
            if (underlyingType.IsEnum) return "enum";
            if (underlyingType.IsArray) return "array";
            if (underlyingType.IsGenericType)
            {
                var genericDef = underlyingType.GetGenericTypeDefinition();
                // Only these four generic collection shapes count as arrays; a Dictionary or
                // HashSet falls through to "object".
                if (genericDef == typeof(List<>) || genericDef == typeof(IList<>) || 
                    genericDef == typeof(ICollection<>) || genericDef == typeof(IEnumerable<>))
                    return "array";
            }
            
            return "object";
        }
    }
}
