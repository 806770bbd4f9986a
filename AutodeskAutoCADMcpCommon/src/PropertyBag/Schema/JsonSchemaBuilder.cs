using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema
{
    /// <summary>
    /// Base class for builders that can contain fields (both level and object root builders)
    /// This unifies the AddField logic
    /// </summary>
    public abstract class FieldContainerBuilder<T> where T : FieldContainerBuilder<T>
    {
        /// <summary>
        /// These are shared by both builders; each With or Add call mutates this builder and
        /// returns it, so one instance describes exactly one schema or level.
        /// </summary>
        protected readonly List<JsonFieldDefinition> _fields = new();
        protected string _description;
        protected string _discriminatorField;
        protected Dictionary<string, List<string>> _conditionalFields;

        /// <summary>
        /// Adds documentation/description for this context
        /// </summary>
        public T WithDescription(string description)
        {
            // Calling this again replaces the previous description.
            _description = description;
            return (T)this;
        }

        /// <summary>
        /// Adds a field using a resolver function (for custom logic)
        /// </summary>
        /// <typeparam name="TObject">The type containing the field (root type or level type)</typeparam>
        /// <param name="name">The field name in output JSON</param>
        /// <param name="type">The type name for documentation (e.g., "int", "float", "string")</param>
        /// <param name="resolver">Function that resolves the field value from the object</param>
        /// <param name="description">Documentation for this field</param>
        public T AddField<TObject>(string name, string type, Func<TObject, object> resolver, string description = null)
        {
            _fields.Add(JsonFieldDefinition.FromResolver<TObject>(name, type, resolver, description));
            return (T)this;
        }

        /// <summary>
        /// Adds a field using resolver and writer functions (for read-write support)
        /// </summary>
        public T AddField<TObject>(string name, string type, Func<TObject, object> resolver, Func<TObject, object, bool> writer, string description = null)
        {
            _fields.Add(JsonFieldDefinition.FromResolverWithWriter<TObject>(name, type, resolver, writer, description));
            return (T)this;
        }

        /// <summary>
        /// Adds a field using reflection with explicit type (recommended - validates property exists)
        /// </summary>
        /// <typeparam name="TObject">The type containing the property (root type or level type)</typeparam>
        /// <param name="name">The field name in output JSON</param>
        /// <param name="type">The type name for documentation (e.g., "int", "float", "string")</param>
        /// <param name="apiName">The C# property name (e.g., "Color", "Linetype")</param>
        /// <param name="description">Documentation for this field</param>
        public T AddField<TObject>(string name, string type, string apiName, string description = null, bool forceAdd = false)
        {
            // Validate that the property exists
            if (!forceAdd && !PropertyExists<TObject>(apiName))
            {
                // The property doesn't exist.  That's fine; skip.
                Console.WriteLine($"Warning: Property '{apiName}' not found on type '{typeof(TObject).Name}'. Skipping field '{name}'.");
                return (T)this;
            }

            _fields.Add(JsonFieldDefinition.FromReflection(name, type, apiName, description));
            return (T)this;
        }

        /// <summary>
        /// Marks this container as having conditional fields based on a discriminator field
        /// </summary>
        /// <param name="discriminatorField">Type name of the field containing the type discriminator (e.g., "Type")</param>
        /// <param name="discriminatorValue">Value that triggers these conditional fields (e.g., "XREF")</param>
        /// <param name="fieldNames">Names of the fields that should only appear when discriminator matches</param>
        /// <example>
        /// form.WithConditionalFields("Type", "XREF", "Path", "IsAttachment", "Overlaid")
        ///     .AddField<ExternalReference>("Path", "string", "Path")
        ///     .AddField<ExternalReference>("IsAttachment", "bool", "IsAttachment")
        ///     .AddField<ExternalReference>("Overlaid", "bool", "Overlaid");
        /// </example>
        public T WithConditionalFields(string discriminatorField, string discriminatorValue, params string[] fieldNames)
        {
            // Only one discriminator is kept per container; a later call with a different field
            // name replaces it while keeping earlier value mappings.
            _discriminatorField = discriminatorField;

            // Initialize the conditional fields dictionary if needed
            if (_conditionalFields == null)
            {
                _conditionalFields = new Dictionary<string, List<string>>();
            }

            // Add the conditional fields for this discriminator value
            _conditionalFields[discriminatorValue] = fieldNames.ToList();

            return (T)this;
        }

        private bool PropertyExists<TObject>(string propertyName)
        {
            var objectType = typeof(TObject);
            // Only the named type's public instance properties are checked, and the match is
            // case-sensitive.
            var propertyInfo = objectType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            return propertyInfo != null;
        }
    }

    /// <summary>
    /// Fluent builder for level definitions (nested objects within a schema)
    /// Inherits AddField methods from FieldContainerBuilder for uniform API
    /// </summary>
    /// <example>
    /// AddLevel<Solid3d>("CSGNode", solid => solid
    ///     .WithDescription("CSG node containment data from solid's root-level CSGNode property.")
    ///     .AddField<Solid3d>("bottomNodeId", "int", "BottomNodeId", "Bottom child node ID")
    ///     .AddField<Solid3d>("leftNodeId", "int", "LeftNodeId", "Left child node ID")
    ///     .AddField<Solid3d>("rightNodeId", "int", "RightNodeId", "Right child node ID")
    ///     .AddField<Solid3d>("topNodeId", "int", "TopNodeId", "Top child node ID")
    ///     .AddField<Solid3d>("parentId", "int", "ParentId", "Parent node ID")
    /// );
    /// </example>
    public class JsonLevelBuilder : FieldContainerBuilder<JsonLevelBuilder>
    {
        private readonly string _path;
        private string _identifierField;
        private string _apiName;
        private Func<object, object> _customResolver;
        private Type _levelType;

        internal JsonLevelBuilder(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Marks which field identifies objects at this level
        /// </summary>
        public JsonLevelBuilder WithIdentifier(string field)
        {
            _identifierField = field;
            return this;
        }

        /// <summary>
        /// Specifies the C# property name for reflection
        /// </summary>
        public JsonLevelBuilder WithApiName(string apiName)
        {
            _apiName = apiName;
            return this;
        }

        /// <summary>
        /// Specifies a custom resolver function
        /// </summary>
        public JsonLevelBuilder WithCustomResolver(Func<object, object> resolver)
        {
            _customResolver = resolver;
            return this;
        }

        /// <summary>
        /// Specifies the level object type (for documentation and type safety)
        /// </summary>
        public JsonLevelBuilder OfType<TLevel>()
        {
            _levelType = typeof(TLevel);
            return this;
        }

        internal JsonLevelDefinition Build()
        {
            // Fields are copied to an array, but the conditional field dictionary is passed on as
            // is, so later calls on this builder change what the built definition sees.
            return new JsonLevelDefinition
            {
                Path = _path,
                Description = _description,
                Fields = _fields.ToArray(),
                IdentifierField = _identifierField,
                ApiName = _apiName,
                CustomResolver = _customResolver,
                LevelType = _levelType,
                DiscriminatorField = _discriminatorField,
                ConditionalFields = _conditionalFields
            };
        }
    }

    /// <summary>
    /// Fluent builder for constructing JSON schema definitions
    /// Inherits AddField methods from FieldContainerBuilder for uniform API with JsonLevelBuilder
    /// </summary>
    /// <example>
    /// var schema = JsonSchemaBuilder.Create<Entity>()
    ///     .InheritsFrom("Atom")
    ///     .WithDescription("Base entity type...")
    ///     .AddField<Entity>("visible", "bool", "Visible", "True if visible")
    ///     .Build();
    /// </example>
    public class JsonSchemaBuilder<TObject> : FieldContainerBuilder<JsonSchemaBuilder<TObject>>
    {
        private readonly List<string> _baseTypes = new();
        private readonly List<string> _writableFields = new();
        private readonly List<JsonLevelDefinition> _levels = new();
        private string _category;

        /// <summary>
        /// Specifies the base type(s) this schema inherits from
        /// </summary>
        public JsonSchemaBuilder<TObject> InheritsFrom(params string[] baseTypes)
        {
            _baseTypes.AddRange(baseTypes);
            return this;
        }

        /// <summary>
        /// Specifies which field names are writable
        /// </summary>
        public JsonSchemaBuilder<TObject> WithWritableFields(params string[] fields)
        {
            _writableFields.AddRange(fields);
            return this;
        }

        /// <summary>
        /// Specifies the schema category for organization and discovery
        /// </summary>
        /// <param name="category">Category name (e.g., "file", "entity", "table", "layer")</param>
        /// <example>
        /// .WithCategory("file")
        /// </example>
        public JsonSchemaBuilder<TObject> WithCategory(string category)
        {
            _category = category;
            return this;
        }

        /// <summary>
        /// Define nested levels that can be queried with a periods
        /// </summary>
        /// <typeparam name="TLevel">The type of objects at this level</typeparam>
        /// <param name="path">The path like "root-properties.blockName"</param>
        /// <param name="configure">Configuration action</param>
        /// <example>
        /// .AddLevel<Solid3d>("root-properties.csg", solid => solid
        ///     .WithIdentifier("name")
        ///     .WithDescription("CSG node containment data from solid's root-level CSGNode property.")
        ///     .AddField<Solid3d>("bottomNodeId", "int", "BottomNodeId", "Bottom child node ID")
        ///     .AddField<Solid3d>("leftNodeId", "int", "LeftNodeId", "Left child node ID")
        ///     .AddField<Solid3d>("parentId", "int", "ParentId", "Parent node ID")
        /// )
        /// </example>
        public JsonSchemaBuilder<TObject> AddLevel<TLevel>(string path, Action<JsonLevelBuilder> configure)
        {
            // The level type is set before configure runs, and configure may still override it by
            // calling OfType itself.
            var builder = new JsonLevelBuilder(path).OfType<TLevel>();
            configure(builder);
            _levels.Add(builder.Build());
            return this;
        }

        /// <summary>
        /// Builds the final schema definition
        /// </summary>
        public JsonSchemaDefinition Build()
        {
            // Base types, writable fields and levels only accumulate; repeated calls append, and
            // duplicate entries are not removed.
            return new JsonSchemaDefinition
            {
                Type = typeof(TObject),
                Description = _description,
                Fields = _fields.ToArray(),
                BaseTypes = _baseTypes.ToArray(),
                WritableFields = _writableFields.ToArray(),
                Levels = _levels.ToArray(),
                Category = _category,
                DiscriminatorField = _discriminatorField,
                ConditionalFields = _conditionalFields
            };
        }
    }

    /// <summary>
    /// Non-generic entry point for creating JSON schemas
    /// </summary>
    public static class JsonSchemaBuilder
    {
        /// <summary>
        /// Creates a new schema builder for the specified type
        /// </summary>
        public static JsonSchemaBuilder<T> Create<T>() => new();
    }
}
