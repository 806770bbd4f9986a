/*
 * Adds AutoCAD-specific type definitions to the shared TypeRegistry. Initialize runs
 * InitializeTypes, which calls the protected helpers here. Those helpers check their arguments
 * before forwarding to the registry. Resolvers written against an AutoCAD Database are adapted
 * into registry resolvers that take an untyped context object, so they only run when that context
 * is a Database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

public partial class AutoCADPropertyBagExtension : IPropertyBagExtension
{
    // Category constants for organizing types
    private const string GenericCategory = "Generic";
    private const string MetadataCategory = "Metadata";
    private const string AutoCADEntitiesCategory = "AutoCAD_Entities";
    private const string TableRecordsCategory = "Table_Records";
    private const string DictionaryEntriesCategory = "Dictionary_Entries";
    
    // Type constants
    protected const string NumberType = "number";
    protected const string StringType = "string";
    protected const string BooleanType = "boolean";
    protected const string ArrayType = "array";
    protected const string ObjectType = "object";
    protected const string NumberArrayType = "array[number]";
    protected const string StringArrayType = "array[string]";
    /// <summary>
    /// Points and vectors use the same descriptor as NumberArrayType, so to schema consumers they
    /// are plain numeric arrays.
    /// </summary>
    protected const string PointType = "array[number]";
    protected const string VectorType = "array[number]";
    protected const string ObjectReferenceType = "object{name?:string, handle:string}";
    protected const string ObjectReferenceArrayType = "array[object{name?:string, handle:string}]";
    
    /// <summary>
    /// Every color and transparency field is optional, so one object shape can hold an index color,
    /// an RGB color, or a ByLayer/ByBlock flag.
    /// </summary>
    protected const string ColorType = "object{colorIndex?:number, r?:number, g?:number, b?:number, byLayer?:boolean, byBlock?:boolean}";
    protected const string TransparencyType = "object{percentage?:number, byLayer?:boolean, byBlock?:boolean}";
    protected const string ExtentType = "object{min:array[number], max:array[number]}";
    
    // Local transaction for entity resolution in schema delegates
    private Transaction _currentTransaction;

    // Global transaction flag, shared across all extension instances
    private static bool _transactionInProgress = false;

    // MARK: Register types

    public virtual void Initialize()
    {
        // Initialize all type definitions
        InitializeTypes();
    }

    /// <summary>
    /// The prefix goes into the static TypeRegistry, so every user of the registry sees it, not
    /// just this instance.
    /// </summary>
    protected void AddVerticalTypePrefix(string prefix, string displayName)
    {
        // Forward to TypeRegistry
        TypeRegistry.AddVerticalTypePrefix(prefix, displayName);
    }

    /// <summary>
    /// A null, empty or whitespace-only name, a null type or a null schema throws before the
    /// registry is touched.
    /// </summary>
    protected void RegisterType(string typeName, Type type, JsonSchemaDefinition schema, 
                  Func<Database, IEnumerable<object>>? collectionResolver = null, string? category = null)
    {
        if (string.IsNullOrWhiteSpace(typeName))
        {
            throw new ArgumentException("Type name cannot be null or empty", nameof(typeName));
        }
        
        if (type == null)
        {
            throw new ArgumentNullException(nameof(type), "Type cannot be null");
        }
        
        if (schema == null)
        {
            throw new ArgumentNullException(nameof(schema), "Schema cannot be null");
        }
        
        // The name is stored in lower case, so "Line" is registered as "line". A non-Database
        // context or a null result from the resolver gives an empty sequence. A null resolver is
        // passed on as null.
        TypeRegistry.RegisterType(
            typeName.ToLowerInvariant(),
            type,
            schema,
            collectionResolver != null ? (context => (context as Database) is { } db ? (collectionResolver(db) ?? Enumerable.Empty<object>()) : Enumerable.Empty<object>()) : null,
            category,
            Array.Empty<string>()
        );
    }
    
    protected void WrapCollectionResolver(string typeName, Func<Database, IEnumerable<object>, IEnumerable<object>> wrapper)
    {
        // When the context is not a Database, the wrapper is skipped and the base items are
        // returned unchanged.
        TypeRegistry.WrapCollectionResolver(typeName, (context, baseItems) => 
            (context as Database) is { } db ? wrapper(db, baseItems) : baseItems);
    }
    
    protected void ExtendType(string typeName, JsonSchemaDefinition extensionSchema)
    {
        // Same name checks as RegisterType, but the name is forwarded as given, without
        // lowercasing.
        if (string.IsNullOrWhiteSpace(typeName))
        {
            throw new ArgumentException("Type name cannot be null or empty", nameof(typeName));
        }
        
        if (extensionSchema == null)
        {
            throw new ArgumentNullException(nameof(extensionSchema), "Extension schema cannot be null");
        }
        
        TypeRegistry.ExtendType(typeName, extensionSchema);
    }
}
