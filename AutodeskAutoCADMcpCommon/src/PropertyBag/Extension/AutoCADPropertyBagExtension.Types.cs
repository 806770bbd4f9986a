/*
 * Builds the catalogue of queryable drawing types. InitializeTypes registers each type under a
 * lowercase name with its runtime type, a field schema, a function that reads its instances from a
 * Database, and a category. Some schemas are written out with JsonSchemaBuilder. The others come
 * from a SchemaCollector that RegisterTypes fills first: it turns each getter's return type into a
 * schema type through SchemaTypeOf. PropertiesLevel attaches one PropertyBagEntry record per
 * property that TryExtractFor finds. GetLinetypes turns linetype table records into LinetypeData
 * and scales each pattern by the drawing's LTSCALE.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

public partial class AutoCADPropertyBagExtension
{
    /// <summary>
    /// Registers the host's object types: the generic bases (object, entity, drawing), the drawing's
    /// units and linetypes, layers and texts, and every type RegisterTypes describes, each under the
    /// name discovery lists with its base type and the collection it is read from.
    /// </summary>
    private void InitializeTypes()
    {
        // Generic bases. "object" has no collection of its own: it only lends its fields.
        RegisterType("object", typeof(DBObject), JsonSchemaBuilder.Create<DBObject>()
            .WithDescription("Base type of every database object")
            .AddField<DBObject>("handle", StringType, obj => obj.Handle.ToString())
            .Build(), null, GenericCategory);

        // Entities inherit "handle" from object. Layer and linetype are reported as object ids,
        // not names. Lineweight is an enum, so StringType matches how SchemaTypeOf reports enums.
        // The instances come from GetAllEntities rather than from a filter by type.
        RegisterType("entity", typeof(Entity), JsonSchemaBuilder.Create<Entity>()
            .WithDescription("Base type of every drawing entity in model space (and paper space when a layout is active)")
            .InheritsFrom("object")
            .AddField<Entity>("layer", ObjectReferenceType, e => e.LayerId)
            .AddField<Entity>("color", ColorType, e => e.Color)
            .AddField<Entity>("linetype", ObjectReferenceType, e => e.LinetypeId)
            .AddField<Entity>("linetypeScale", NumberType, e => e.LinetypeScale)
            .AddField<Entity>("lineweight", StringType, e => e.LineWeight)
            .AddField<Entity>("transparency", TransparencyType, e => e.Transparency)
            .AddField<Entity>("visible", BooleanType, e => e.Visible)
            .Build(), GetAllEntities, GenericCategory);

        // The collection returns the database itself, so a query yields one record. The coordinate
        // system is rebuilt by BuildCoordinateSystemBase on every read.
        RegisterType("drawing", typeof(Database), JsonSchemaBuilder.Create<Database>()
            .WithDescription("The drawing database")
            .AddField<Database>("fileName", StringType, db => db.Filename)
            .AddField<Database>("coordinateSystem", ObjectType, db => BuildCoordinateSystemBase(db), "UCS geometry and settings")
            .Build(), db => new object[] { db }, GenericCategory);

        // DrawingUnitsData is not a database object, so it declares no base type. Its single
        // instance is built by GetDrawingUnitsForAutoCAD each time the collection is read.
        RegisterType("drawing_units", typeof(DrawingUnitsData), JsonSchemaBuilder.Create<DrawingUnitsData>()
            .WithDescription("Drawing units (high-level). Use this type for unit-system context when needed.")
            .AddField<DrawingUnitsData>("measurement", StringType, du => du.Measurement)
            .AddField<DrawingUnitsData>("lengthUnit", StringType, du => du.LengthUnit)
            .AddField<DrawingUnitsData>("lengthPrecision", NumberType, du => du.LengthPrecision)
            .AddField<DrawingUnitsData>("angleUnit", StringType, du => du.AngleUnit)
            .AddField<DrawingUnitsData>("anglePrecision", NumberType, du => du.AnglePrecision)
            .AddField<DrawingUnitsData>("angleDirection", StringType, du => du.AngleDirection)
            .AddField<DrawingUnitsData>("angleBaseDeg", NumberType, du => du.AngleBaseDeg)
            .AddField<DrawingUnitsData>("insertionScale", StringType, du => du.InsertionScale)
            .AddField<DrawingUnitsData>("lighting", StringType, du => du.Lighting)
            .AddField<DrawingUnitsData>("dimensionLengthUnit", StringType, du => du.DimensionLengthUnit)
            .AddField<DrawingUnitsData>("dimensionPrecision", NumberType, du => du.DimensionPrecision)
            .Build(), db => new object[] { GetDrawingUnitsForAutoCAD(db) }, MetadataCategory);

        // LinetypeData is a plain data object, so there is no base type and no handle. Every value
        // is filled in by GetLinetypes.
        RegisterType("linetype", typeof(LinetypeData), JsonSchemaBuilder.Create<LinetypeData>()
            .WithDescription("Linetype definitions; scaleInDrawingLength is the pattern length drawn at the drawing's linetype scale")
            .AddField<LinetypeData>("name", StringType, lt => lt.Name)
            .AddField<LinetypeData>("description", StringType, lt => lt.Description)
            .AddField<LinetypeData>("patternLength", NumberType, lt => lt.PatternLength)
            .AddField<LinetypeData>("patternSegments", NumberArrayType, lt => lt.PatternSegments, "Dash lengths: positive dashes, negative gaps, 0 dots")
            .AddField<LinetypeData>("scaling", NumberType, lt => lt.Scaling, "The drawing's global linetype scale (LTSCALE)")
            .AddField<LinetypeData>("scaleInDrawingLength", NumberType, lt => lt.ScaleInDrawingLength)
            .AddField<LinetypeData>("drawingLengthUnit", StringType, lt => lt.DrawingLengthUnit)
            .Build(), GetLinetypes, TableRecordsCategory);

        // Layers inherit "handle". "isUsed" is computed by PropertyBagService.GetLayerUsed, not
        // read from the record.
        RegisterType("layer", typeof(LayerTableRecord), JsonSchemaBuilder.Create<LayerTableRecord>()
            .WithDescription("Layers of the drawing")
            .InheritsFrom("object")
            .AddField<LayerTableRecord>("name", StringType, l => l.Name)
            .AddField<LayerTableRecord>("description", StringType, l => l.Description)
            .AddField<LayerTableRecord>("color", ColorType, l => l.Color)
            .AddField<LayerTableRecord>("linetype", ObjectReferenceType, l => l.LinetypeObjectId)
            .AddField<LayerTableRecord>("lineweight", StringType, l => l.LineWeight)
            .AddField<LayerTableRecord>("transparency", TransparencyType, l => l.Transparency)
            .AddField<LayerTableRecord>("isOff", BooleanType, l => l.IsOff)
            .AddField<LayerTableRecord>("isFrozen", BooleanType, l => l.IsFrozen)
            .AddField<LayerTableRecord>("isLocked", BooleanType, l => l.IsLocked)
            .AddField<LayerTableRecord>("isPlottable", BooleanType, l => l.IsPlottable)
            .AddField<LayerTableRecord>("isUsed", BooleanType, l => PropertyBagService.GetLayerUsed(l), "True if any object is drawn on the layer")
            .Build(), GetLayers, TableRecordsCategory);

        // Rotation is the raw API value, in radians.
        RegisterType("text", typeof(DBText), JsonSchemaBuilder.Create<DBText>()
            .WithDescription("Single-line text")
            .InheritsFrom("entity")
            .AddField<DBText>("textString", StringType, t => t.TextString)
            .AddField<DBText>("position", PointType, t => t.Position)
            .AddField<DBText>("height", NumberType, t => t.Height)
            .AddField<DBText>("rotation", NumberType, t => t.Rotation)
            .AddField<DBText>("textStyle", ObjectReferenceType, t => t.TextStyleId)
            .Build(), db => GetEntitiesOfType<DBText>(db), AutoCADEntitiesCategory);

        // "contents" keeps the inline formatting codes; "text" is the same string with formatting
        // removed.
        RegisterType("mtext", typeof(MText), JsonSchemaBuilder.Create<MText>()
            .WithDescription("Multiline text")
            .InheritsFrom("entity")
            .AddField<MText>("contents", StringType, t => t.Contents)
            .AddField<MText>("text", StringType, t => t.Text, "Plain text with formatting removed")
            .AddField<MText>("location", PointType, t => t.Location)
            .AddField<MText>("textHeight", NumberType, t => t.TextHeight)
            .AddField<MText>("rotation", NumberType, t => t.Rotation)
            .AddField<MText>("textStyle", ObjectReferenceType, t => t.TextStyleId)
            .Build(), db => GetEntitiesOfType<MText>(db), AutoCADEntitiesCategory);

        // The types RegisterTypes describes, under the names discovery lists.
        var described = new SchemaCollector();
        // RegisterTypes must fill the collector before any described.Build call below. Build reads
        // the collected getters and levels at that moment, so an earlier call would get only the
        // inherited and "more" fields.
        RegisterTypes(described);

        // The first argument is the registered name, the key is the name used inside
        // RegisterTypes, and the base is always "entity". The schema holds the entity fields, then
        // any "more" additions, then the collected getters.
        void DescribedEntity<T>(string typeName, string key, string description, Action<JsonSchemaBuilder<T>>? more = null) where T : Entity =>
            RegisterType(typeName, typeof(T), described.Build(key, description, more, "entity"),
                db => GetEntitiesOfType<T>(db), AutoCADEntitiesCategory);

        // No extra fields here. When RegisterTypes recorded nothing under "Line", the schema holds
        // only the inherited entity fields.
        DescribedEntity<Line>("line", "Line", "Line segment");
        DescribedEntity<Circle>("circle", "Circle", "Circle");
        DescribedEntity<Arc>("arc", "Arc", "Circular arc");
        // The vertices are added as an explicit array type, because they are computed by
        // ExtractPolylineVertices rather than by a collected getter.
        DescribedEntity<Polyline>("polyline", "Polyline", "Lightweight polyline",
            s => s.AddField<Polyline>("vertices", "array[array[number]]", pl => ExtractPolylineVertices(pl)));
        DescribedEntity<Polyline3d>("polyline3d", "Polyline3d", "3D polyline",
            s => s.AddField<Polyline3d>("vertices", "array[array[number]]", pl => ExtractPolyline3dVertices(pl)));
        DescribedEntity<Ellipse>("ellipse", "Ellipse", "Ellipse or elliptical arc");
        // Control points and fit points are two separate fields. Each is computed by its own
        // extractor.
        DescribedEntity<Spline>("spline", "Spline", "Spline",
            s => s.AddField<Spline>("controlPoints", "array[array[number]]", sp => ExtractSplineControlPoints(sp))
                .AddField<Spline>("fitPoints", "array[array[number]]", sp => ExtractSplineFitPoints(sp)));
        DescribedEntity<Region>("region", "Region", "Region");
        DescribedEntity<Hatch>("hatch", "Hatch", "Hatch or gradient fill");
        // The collector key is "DBPoint", the runtime type name, while the registered name is
        // "point".
        DescribedEntity<DBPoint>("point", "DBPoint", "Point");
        // "blockDefinition" is the id of the referenced definition. "attributes" is a nested level
        // whose rows come from GetAttributeReferences. The value of each row is read through
        // GetAttributeReferenceValue rather than directly from the attribute's text.
        DescribedEntity<BlockReference>("blockreference", "BlockReference", "Block reference (insert) of a block definition",
            s => s.AddField<BlockReference>("blockDefinition", ObjectReferenceType, br => br.BlockTableRecord)
                .AddLevel<AttributeReference>("attributes", level => level
                    .WithDescription("Attribute values of the reference")
                    .WithCustomResolver(br => GetAttributeReferences((BlockReference)br))
                    .AddField<AttributeReference>("handle", StringType, att => att.Handle.ToString())
                    .AddField<AttributeReference>("tag", StringType, att => att.Tag)
                    .AddField<AttributeReference>("value", StringType, att => GetAttributeReferenceValue(att))));
        // If RegisterTypes also configured a level under "Table", Build adds it as "cells" next to
        // this "properties" level.
        DescribedEntity<Table>("table", "Table", "Table", s => s.AddLevel<PropertyBagEntry>("properties", PropertiesLevel));

        // Dimensions and leaders have no field list of their own: their properties come from
        // TryExtractFor.
        void Annotation<T>(string typeName, string description) where T : Entity =>
            RegisterType(typeName, typeof(T), JsonSchemaBuilder.Create<T>()
                .WithDescription(description)
                .InheritsFrom("entity")
                .AddLevel<PropertyBagEntry>("properties", PropertiesLevel)
                .Build(), db => GetEntitiesOfType<T>(db), AutoCADEntitiesCategory);

        // These three skip the collector, so their only data beyond the inherited entity fields is
        // the "properties" level.
        Annotation<Dimension>("dimension", "Dimension of any kind");
        Annotation<Leader>("leader", "Leader");
        Annotation<MLeader>("mleader", "Multileader");

        // Built from the collector with the default base "object". The "attributeDefinitions"
        // level is configured by SetAttributeDefinitionTypeObject.
        RegisterType("blockdefinition", typeof(BlockTableRecord), described.Build<BlockTableRecord>("BlockTableRecord",
                "Block definitions, external references (xrefs) included; layouts are not listed",
                s => s.AddLevel<AttributeDefinition>("attributeDefinitions", SetAttributeDefinitionTypeObject)),
            GetBlockDefinitions, TableRecordsCategory);

        // Layouts name this type as their base, so plot settings fields also appear on every
        // layout record.
        RegisterType("plotsettings", typeof(PlotSettings), described.Build<PlotSettings>("PlotSettings",
            "Plot settings of the layouts and the named page setups"), GetPlotSettings, DictionaryEntriesCategory);
        // The fourth argument replaces the default base "object" with "plotsettings".
        RegisterType("layout", typeof(Layout), described.Build<Layout>("Layout", "Layouts, the model layout included",
            s => s.AddLevel<PropertyBagEntry>("properties", PropertiesLevel), "plotsettings"), GetLayouts, DictionaryEntriesCategory);

        // The definition types from here to the data links are collector schemas with base
        // "object" and no extra fields. Each reads its instances through its own getter.
        RegisterType("rasterimagedefinition", typeof(RasterImageDef), described.Build<RasterImageDef>("RasterImageDef",
            "Attached raster image files"), GetRasterImageDefs, DictionaryEntriesCategory);
        RegisterType("pdfunderlaydefinition", typeof(PdfDefinition), described.Build<PdfDefinition>("PdfDefinition",
            "Attached PDF underlay files"), GetPdfUnderlays, DictionaryEntriesCategory);
        RegisterType("dwfunderlaydefinition", typeof(DwfDefinition), described.Build<DwfDefinition>("DwfDefinition",
            "Attached DWF underlay files"), GetDwfUnderlays, DictionaryEntriesCategory);
        RegisterType("dgnunderlaydefinition", typeof(DgnDefinition), described.Build<DgnDefinition>("DgnDefinition",
            "Attached DGN underlay files"), GetDgnUnderlays, DictionaryEntriesCategory);
        RegisterType("pointclouddefinitionex", typeof(PointCloudDefEx), described.Build<PointCloudDefEx>("PointCloudDefEx",
            "Attached point cloud files"), GetPointCloudDefinitionsEx, DictionaryEntriesCategory);
        RegisterType("datalinkdefinition", typeof(DataLink), described.Build<DataLink>("DataLink",
            "Data links to external spreadsheets"), GetDataLinks, DictionaryEntriesCategory);

        // The "cellStyles" rows are tuples pairing the style with a string, and
        // SetTableStyleTypeObject configures their fields.
        RegisterType("tablestyle", typeof(TableStyle), JsonSchemaBuilder.Create<TableStyle>()
            .WithDescription("Table styles")
            .InheritsFrom("object")
            .AddField<TableStyle>("name", StringType, ts => ts.Name)
            .AddLevel<(TableStyle, string)>("cellStyles", SetTableStyleTypeObject)
            .AddLevel<PropertyBagEntry>("properties", PropertiesLevel)
            .Build(), GetTableStyles, DictionaryEntriesCategory);
        // Like table styles, except there are no cell style rows: only the name and the
        // "properties" level.
        RegisterType("mleaderstyle", typeof(MLeaderStyle), JsonSchemaBuilder.Create<MLeaderStyle>()
            .WithDescription("Multileader styles")
            .InheritsFrom("object")
            .AddField<MLeaderStyle>("name", StringType, style => style.Name)
            .AddLevel<PropertyBagEntry>("properties", PropertiesLevel)
            .Build(), GetMLeaderStyles, DictionaryEntriesCategory);
    }

    /// <summary>One record per property TryExtractFor finds on the object: its name, type and value.</summary>
    private void PropertiesLevel(JsonLevelBuilder level) =>
        level.WithDescription("All properties of the object, one record each")
            .WithCustomResolver(obj => TryExtractFor(obj) ?? [])
            .AddField<PropertyBagEntry>("name", StringType, e => e.Name)
            .AddField<PropertyBagEntry>("type", StringType, e => e.PropertyType)
            .AddField<PropertyBagEntry>("value", ObjectType, e => e.GetValue);

    /// <summary>
    /// Returns an empty sequence when the linetype table id does not open as a LinetypeTable. The
    /// records are opened lazily, only as the result is enumerated.
    /// </summary>
    private IEnumerable<LinetypeData> GetLinetypes(Database database)
    {
        // PatternSegments reads DashLengthAt for indexes 0 to NumDashes - 1. For example,
        // PatternLength 0.75 with LTSCALE 2 gives ScaleInDrawingLength 1.5.
        return (database.LinetypeTableId.GetObject(OpenMode.ForRead) as LinetypeTable)
            ?.Cast<ObjectId>()
            .Select(id => id.GetObject(OpenMode.ForRead))
            .OfType<LinetypeTableRecord>()
            .Select(lt => new LinetypeData
            {
                Name = lt.Name,
                Description = lt.AsciiDescription,
                PatternLength = lt.PatternLength,
                PatternSegments = Enumerable.Range(0, lt.NumDashes).Select(lt.DashLengthAt).ToArray(),
                Scaling = database.Ltscale,
                // A continuous linetype has no pattern to scale.
                ScaleInDrawingLength = lt.PatternLength > 0 ? lt.PatternLength * database.Ltscale : null,
                DrawingLengthUnit = GetInsUnitsName((short)database.Insunits)
            }) ?? Enumerable.Empty<LinetypeData>();
    }

    /// <summary>The schema type a property's value is reported as.</summary>
    private static string SchemaTypeOf(Type type)
    {
        // Nullable types are unwrapped first, so int? reports the same as int (NumberType).
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Enums become strings, so their value is reported as a name rather than a number.
        if (type == typeof(string) || type.IsEnum) return StringType;
        // This must precede the primitive check: bool counts as a primitive in .NET and would
        // otherwise be reported as NumberType.
        if (type == typeof(bool)) return BooleanType;
        // decimal is not a primitive, so it needs its own test. char, as a primitive, lands here
        // as NumberType.
        if (type.IsPrimitive || type == typeof(decimal)) return NumberType;
        // Vectors share the point type: they are coordinate triples just like Point3d.
        if (type == typeof(Point3d) || type == typeof(Point2d) || type == typeof(Vector3d)) return PointType;
        if (type == typeof(ObjectId)) return ObjectReferenceType;
        if (type == typeof(Color)) return ColorType;
        // Every other type, such as arrays, matrices or data objects, is reported as ObjectType.
        return ObjectType;
    }

    /// <summary>
    /// Keeps what RegisterTypes describes, by name, so that each can be registered with its type
    /// name, base type and collection: getters become fields, a level configuration a level.
    /// </summary>
    private sealed class SchemaCollector : IPropertyTypeRegistry
    {
        /// <summary>
        /// Collected getters are keyed by the described name. Registering a name again replaces its
        /// earlier fields.
        /// </summary>
        private readonly Dictionary<string, List<JsonFieldDefinition>> _fields = new();
        /// <summary>
        /// A name may appear in both dictionaries. Build then adds its level and its fields to the
        /// same schema.
        /// </summary>
        private readonly Dictionary<string, Action<JsonLevelBuilder>> _levels = new();

        public void RegisterType<T>(string name, Action<PropertyTypeBuilder<T>> configure)
        {
            var builder = new PropertyTypeBuilder<T>();
            // configure runs at once. Each property becomes a field whose schema type is taken
            // from TValue: a getter returning double gives NumberType.
            configure(builder);
            _fields[name] = builder.Properties
                .Select(p => JsonFieldDefinition.FromResolver<T>(p.Name, SchemaTypeOf(p.ValueType), p.Getter))
                .ToList();
        }

        /// <summary>
        /// The configuration is only stored here. It runs when Build adds it as the "cells" level.
        /// </summary>
        public void RegisterType<T>(string name, Action<JsonLevelBuilder> configure) => _levels[name] = configure;

        /// <summary>The described type as a schema: a level configuration becomes the level "cells".</summary>
        public JsonSchemaDefinition Build<T>(string name, string description, Action<JsonSchemaBuilder<T>>? more = null, string baseType = "object")
        {
            // The base defaults to "object". DescribedEntity passes "entity", and layouts pass
            // "plotsettings".
            var builder = JsonSchemaBuilder.Create<T>().WithDescription(description).InheritsFrom(baseType);
            if (_levels.TryGetValue(name, out var level))
                builder.AddLevel<T>("cells", level);
            // "more" runs after "cells", so its fields and levels follow that level.
            more?.Invoke(builder);
            var schema = builder.Build();
            // Collected fields go after everything the builder produced. A name with no collected
            // getters adds nothing.
            schema.Fields = schema.Fields.Concat(_fields.GetValueOrDefault(name) ?? []).ToArray();
            return schema;
        }
    }
}
