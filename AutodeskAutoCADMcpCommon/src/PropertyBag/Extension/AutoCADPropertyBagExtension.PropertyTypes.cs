/*
 * Registers named property sets for AutoCAD database objects with an IPropertyTypeRegistry, so
 * each property name maps to a getter that reads a value from an opened object. The objects
 * covered are tables, plot settings and layouts, block table records and references, image,
 * underlay, data link and point cloud definitions, and common geometric entities. Each
 * RegisterType call pairs a type and a name with a builder callback that chains WithProperty
 * entries, and each entry holds a lambda that runs only when that property is resolved. The file
 * then registers ObjectId-based names for ten entity types, which open the id for read and cast it
 * to that entity. A Table gets a custom resolver that expands it into one record per cell, and
 * DictionaryEntry values that are non-null ObjectIds are opened into their objects.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using System.Collections;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

/// <summary>
/// AutoCAD property resolution implementation
/// </summary>
public partial class AutoCADPropertyBagExtension : IPropertyBagExtension
{
    /// <summary>
    /// Getters here touch live database objects, so values are read at resolution time and not at
    /// registration. The BlockReference scale getters divide ScaleFactors by UnitFactor whenever it
    /// is nonzero. For example, an X scale factor of 25.4 with a UnitFactor of 25.4 reports scaleX
    /// 1, while a UnitFactor of 0 reports the raw 25.4. In the PlotSettings entry, layoutName uses
    /// an as-cast to Layout, so it yields null for plot settings that are not a layout.
    /// </summary>
    public void RegisterTypes(IPropertyTypeRegistry registry)
    {
        // Table
        registry.RegisterType<Table>("Table", TableProperties);

        // Plot settings & layout
        registry.RegisterType<PlotSettings>("PlotSettings", ps =>
            ps.WithProperty("layoutName", ps => (ps as Layout)?.LayoutName)
                .WithProperty("styleSheet", ps => ps.CurrentStyleSheet)
                .WithProperty("plotConfig", ps => ps.PlotConfigurationName)
                .WithProperty("mediaName", ps => ps.CanonicalMediaName)
                .WithProperty("plotStyles", ps => ps.PlotPlotStyles)
                .WithProperty("plotType", ps => ps.PlotType)
                .WithProperty("plotRotation", ps => ps.PlotRotation));
        // Layout is a subclass of PlotSettings in the AutoCAD API, but it is registered under its
        // own name with its own getters. Here LayoutName is read directly, with no cast.
        registry.RegisterType<Layout>("Layout", ps =>
            ps.WithProperty("layoutName", layout => layout.LayoutName)
                .WithProperty("tabOrder", layout => layout.TabOrder)
                .WithProperty("blockTableRecordId", layout => layout.BlockTableRecordId));

        // Block table record
        registry.RegisterType<BlockTableRecord>("BlockTableRecord",
            btr => btr.WithProperty("name", btr => btr.Name).WithProperty("comments", btr => btr.Comments).WithProperty("layout", btr => btr.IsLayout).WithProperty("isAnonymous", btr => btr.IsAnonymous).WithProperty("annotative", btr => btr.Annotative)
                .WithProperty("isDynamicBlock", btr => btr.IsDynamicBlock)
                .WithProperty("isFromExternalReference", btr => btr.IsFromExternalReference)
                .WithProperty("xrefStatus", btr => btr.XrefStatus)
                .WithProperty("pathName", btr => btr.PathName)
                .WithProperty("isResolved", btr => btr.IsResolved)
                .WithProperty("isUnloaded", btr => btr.IsUnloaded)
                .WithProperty("xrefPath", btr => btr.GetXrefDatabase(false)?.Filename)
                .WithProperty("isFromOverlayReference", btr => btr.IsFromOverlayReference)
                .WithProperty("allEntitiesCount", btr => btr.Cast<ObjectId>().Count())
                .WithProperty("modelSpaceInsertCount", btr =>
                {
                    // Belongs to modelSpaceInsertCount, where the block table is taken from the
                    // record's own database, not from any current document. ObjectId.GetObject
                    // works through the database's top transaction, so this getter and the other
                    // GetObject calls in this file need one open when they run. The as-cast leaves
                    // bt null instead of throwing if the opened object is not a BlockTable.
                    var bt = btr.Database.BlockTableId.GetObject(OpenMode.ForRead) as BlockTable;
                    // If the block table could not be obtained, this falls back to ObjectId.Null
                    // instead of indexing a null table. The owner comparison below then runs
                    // against a null id.
                    var modelSpaceId = bt?[BlockTableRecord.ModelSpace] ?? ObjectId.Null;
                    // GetBlockReferenceIds(true, false) asks for direct references only, without
                    // forcing validity, so inserts nested inside other block definitions are not
                    // followed. Only references whose owner is model space are counted. For
                    // example, three inserts in model space and one on a layout give 3.
                    return btr.GetBlockReferenceIds(true, false).Cast<ObjectId>().Count(refId =>
                    {
                        // Ids that fail IsValid are counted as not in model space rather than
                        // being opened.
                        if (refId.IsValid)
                        {
                            // The pattern match skips any referencing object that does not open as
                            // a BlockReference, so such objects never add to the count.
                            return refId.GetObject(OpenMode.ForRead) is BlockReference br && br.OwnerId == modelSpaceId;
                        }

                        // An invalid id contributes nothing to the count.
                        return false;
                    });
                })
                .WithProperty("origin", btr => btr.Origin));

        // Block reference
        registry.RegisterType<BlockReference>("BlockReference",
            br => br.WithProperty("effectiveName", br => GetEffectiveBlockName(br)).WithProperty("position", br => br.Position).WithProperty("rotation", br => br.Rotation).WithProperty("scaleX", br => br.UnitFactor != 0 ? br.ScaleFactors.X / br.UnitFactor : br.ScaleFactors.X).WithProperty("scaleY", br => br.UnitFactor != 0 ? br.ScaleFactors.Y / br.UnitFactor : br.ScaleFactors.Y).WithProperty("scaleZ", br => br.UnitFactor != 0 ? br.ScaleFactors.Z / br.UnitFactor : br.ScaleFactors.Z));

        // Raster image definition (for Image entity source)
        registry.RegisterType<RasterImageDef>("RasterImageDef", img => img.WithProperty("sourceFileName", img => img.SourceFileName).WithProperty("activeFileName", img => img.ActiveFileName).WithProperty("isLoaded", img => img.IsLoaded).WithProperty("size", img => new { X = img.Size.X, Y = img.Size.Y }).WithProperty("resolutionUnits", img => img.ResolutionUnits).WithProperty("resolutionMMPerPixel", img => new { X = img.ResolutionMMPerPixel.X, Y = img.ResolutionMMPerPixel.Y }));

        // Underlay definitions (PDF/DWF/DGN)
        registry.RegisterType<PdfDefinition>("PdfDefinition",
            pdf => pdf.WithProperty("itemName", pdf => pdf.ItemName).WithProperty("loaded", pdf => pdf.Loaded).WithProperty("sourceFileName", pdf => pdf.SourceFileName).WithProperty("activeFileName", pdf => pdf.ActiveFileName));
        // DWF definitions expose the same four property names as the PDF entry above, so a
        // consumer can read any underlay definition the same way.
        registry.RegisterType<DwfDefinition>("DwfDefinition",
            dwf => dwf.WithProperty("itemName", dwf => dwf.ItemName).WithProperty("loaded", dwf => dwf.Loaded).WithProperty("sourceFileName", dwf => dwf.SourceFileName).WithProperty("activeFileName", dwf => dwf.ActiveFileName));
        // DGN definitions repeat the same four-name shape as the PDF and DWF entries.
        registry.RegisterType<DgnDefinition>("DgnDefinition",
            dgn => dgn.WithProperty("itemName", dgn => dgn.ItemName).WithProperty("loaded", dgn => dgn.Loaded).WithProperty("sourceFileName", dgn => dgn.SourceFileName).WithProperty("activeFileName", dgn => dgn.ActiveFileName));

        // Data link
        registry.RegisterType<DataLink>("DataLink",
            dl => dl.WithProperty("name", dl => dl.Name)
                .WithProperty("description", dl => dl.Description)
                .WithProperty("connectionString", dl => dl.ConnectionString)
                .WithProperty("dataAdapterId", dl => dl.DataAdapterId)
                .WithProperty("isValid", dl => dl.IsValid)
                .WithProperty("toolTip", dl => dl.ToolTip));

        // Point cloud definition
        registry.RegisterType<PointCloudDefEx>("PointCloudDefEx",
            pc => pc.WithProperty("sourceFileName", pc => pc.SourceFileName)
                .WithProperty("activeFileName", pc => pc.ActiveFileName)
                .WithProperty("fileType", pc => pc.FileType)
                .WithProperty("totalPointsCount", pc => pc.totalPointsCount) // number
                .WithProperty("totalRegionsCount", pc => pc.totalRegionsCount)
                .WithProperty("totalScansCount", pc => pc.totalScansCount)
                .WithProperty("entityCount", pc => pc.EntityCount)
                .WithProperty("defaultLength", pc => pc.defaultLength)
                .WithProperty("defaultWidth", pc => pc.defaultWidth)
                .WithProperty("defaultHeight", pc => pc.defaultHeight));

        // DBPoint
        registry.RegisterType<DBPoint>("DBPoint",
            pt => pt.WithProperty("position", pt => pt.Position).WithProperty("thickness", pt => pt.Thickness));

        // Line
        registry.RegisterType<Line>("Line",
            line => line.WithProperty("startPoint", line => line.StartPoint).WithProperty("endPoint", line => line.EndPoint).WithProperty("length", line => line.Length).WithProperty("angle", line => line.Angle).WithProperty("thickness", line => line.Thickness));

        // Circle
        registry.RegisterType<Circle>("Circle",
            c => c.WithProperty("center", c => c.Center).WithProperty("radius", c => c.Radius).WithProperty("diameter", c => c.Diameter).WithProperty("area", c => c.Area).WithProperty("circumference", c => c.Circumference).WithProperty("thickness", c => c.Thickness));

        // Arc
        registry.RegisterType<Arc>("Arc",
            arc => arc.WithProperty("center", arc => arc.Center).WithProperty("radius", arc => arc.Radius).WithProperty("startAngle", arc => arc.StartAngle).WithProperty("endAngle", arc => arc.EndAngle).WithProperty("totalAngle", arc => arc.TotalAngle).WithProperty("startPoint", arc => arc.StartPoint).WithProperty("endPoint", arc => arc.EndPoint).WithProperty("length", arc => arc.Length).WithProperty("area", arc => arc.Area).WithProperty("thickness", arc => arc.Thickness));

        // Polyline
        registry.RegisterType<Polyline>("Polyline",
            pl => pl.WithProperty("numberOfVertices", pl => pl.NumberOfVertices).WithProperty("closed", pl => pl.Closed).WithProperty("hasBulges", pl => pl.HasBulges).WithProperty("length", pl => pl.Length).WithProperty("area", pl => pl.Area).WithProperty("elevation", pl => pl.Elevation).WithProperty("constantWidth", pl => pl.ConstantWidth));

        // Polyline3d
        registry.RegisterType<Polyline3d>("Polyline3d",
            pl => pl.WithProperty("length", pl => pl.Length).WithProperty("closed", pl => pl.Closed));

        // Ellipse
        registry.RegisterType<Ellipse>("Ellipse",
            e => e.WithProperty("center", e => e.Center).WithProperty("majorAxis", e => e.MajorAxis).WithProperty("minorAxis", e => e.MinorAxis).WithProperty("majorRadius", e => e.MajorRadius).WithProperty("minorRadius", e => e.MinorRadius).WithProperty("radiusRatio", e => e.RadiusRatio).WithProperty("area", e => e.Area).WithProperty("startAngle", e => e.StartAngle).WithProperty("endAngle", e => e.EndAngle));

        // Spline
        registry.RegisterType<Spline>("Spline",
            s => s.WithProperty("degree", s => s.Degree).WithProperty("numControlPoints", s => s.NumControlPoints).WithProperty("numFitPoints", s => s.NumFitPoints).WithProperty("closed", s => s.Closed).WithProperty("isRational", s => s.IsRational));

        // Region
        registry.RegisterType<Region>("Region",
            r => r.WithProperty("area", r => r.Area).WithProperty("perimeter", r => r.Perimeter));

        // Hatch
        registry.RegisterType<Hatch>("Hatch",
            h => h.WithProperty("hatchObjectType", h => h.HatchObjectType).WithProperty("associative", h => h.Associative).WithProperty("area", h => h.Area).WithProperty("elevation", h => h.Elevation).WithProperty("numberOfLoops", h => h.NumberOfLoops).WithProperty("patternName", h => h.PatternName).WithProperty("patternType", h => h.PatternType).WithProperty("patternScale", h => h.PatternScale).WithProperty("patternAngle", h => h.PatternAngle).WithProperty("patternDouble", h => h.PatternDouble).WithProperty("patternSpace", h => h.PatternSpace).WithProperty("hatchStyle", h => h.HatchStyle).WithProperty("isSolidFill", h => h.IsSolidFill).WithProperty("gradientName", h => h.GradientName).WithProperty("gradientType", h => h.GradientType).WithProperty("gradientAngle", h => h.GradientAngle).WithProperty("gradientOneColorMode", h => h.GradientOneColorMode).WithProperty("gradientShift", h => h.GradientShift));

        // Each ObjectId-based registration resolves an id by opening it ForRead and as-casting it
        // to the entity type. An id that refers to a different class yields null instead of
        // throwing. The builder then names the entity type whose properties apply to the opened
        // object.
        ObjectIdExtensions.RegisterProperties(registry, "DBPointObjectId",
            id => id.GetObject(OpenMode.ForRead) as DBPoint,
            builder => builder.RegisterType<DBPoint>()
            );

        ObjectIdExtensions.RegisterProperties(registry, "LineObjectId",
            id => id.GetObject(OpenMode.ForRead) as Line,
            builder => builder.RegisterType<Line>()
        );

        ObjectIdExtensions.RegisterProperties(registry, "CircleObjectId",
            id => id.GetObject(OpenMode.ForRead) as Circle,
            builder => builder.RegisterType<Circle>()
        );

        ObjectIdExtensions.RegisterProperties(registry, "ArcObjectId",
            id => id.GetObject(OpenMode.ForRead) as Arc,
            builder => builder.RegisterType<Arc>()
        );

        ObjectIdExtensions.RegisterProperties(registry, "PolylineObjectId",
            id => id.GetObject(OpenMode.ForRead) as Polyline,
            builder => builder.RegisterType<Polyline>()
        );

        ObjectIdExtensions.RegisterProperties(registry, "Polyline3dObjectId",
            id => id.GetObject(OpenMode.ForRead) as Polyline3d,
            builder => builder.RegisterType<Polyline3d>()
        );

        ObjectIdExtensions.RegisterProperties(registry, "EllipseObjectId",
            id => id.GetObject(OpenMode.ForRead) as Ellipse,
            builder => builder.RegisterType<Ellipse>()
        );

        ObjectIdExtensions.RegisterProperties(registry, "SplineObjectId",
            id => id.GetObject(OpenMode.ForRead) as Spline,
            builder => builder.RegisterType<Spline>()
        );

        ObjectIdExtensions.RegisterProperties(registry, "RegionObjectId",
            id => id.GetObject(OpenMode.ForRead) as Region,
            builder => builder.RegisterType<Region>()
        );

        // The ObjectId-based names cover the ten entity types from DBPoint to Hatch registered
        // above. Table, block, definition and data link types have no ObjectId counterpart in this
        // method.
        ObjectIdExtensions.RegisterProperties(registry, "HatchObjectId",
            id => id.GetObject(OpenMode.ForRead) as Hatch,
            builder => builder.RegisterType<Hatch>()
        );

        // Dictionary enumerable entries → resolve to ObjectId then open via existing ObjectId resolution
        registry.RegisterType<DictionaryEntry>("DictionaryEntryAsObject",
            entry => entry.WithProperty("effectiveValue", entry => entry.Value is ObjectId { IsNull: false } id ? id.GetObject(OpenMode.ForRead) : null));
    }

    /// <summary>
    /// The custom resolver turns one Table into a list of (table, row, col) tuples, and every
    /// AddField then reads its value from that cell through Cells[row, col]. Each field therefore
    /// re-indexes the live table rather than caching a cell object. The text field strips MText
    /// formatting through FormatOption.IgnoreMtextFormat, while contents returns TextString with
    /// formatting codes intact.
    /// </summary>
    private void TableProperties(JsonLevelBuilder level) =>
        level.WithDescription("Detailed table cell properties")
            .WithCustomResolver(t =>
            {
                // This is a hard cast, so an input that is not a Table throws instead of producing
                // an empty list.
                var table = (Table)t;
                // The table travels in every tuple so that each field getter can reach its cell
                // without outside state. The list holds rows times columns entries; a 3 by 4 table
                // gives 12.
                var cells = new List<(Table table, int row, int col)>();

                // Rows are the outer loop, so entries come out in row-major order: (0,0), (0,1) …
                // (0,3), then (1,0).
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    // Every grid position gets an entry, because the loop uses only the Rows and
                    // Columns counts and never checks whether a cell is merged.
                    for (int c = 0; c < table.Columns.Count; c++)
                    {
                        cells.Add((table, r, c));
                    }
                }

                // A table with zero rows or zero columns produces an empty list, so no per-cell
                // fields are resolved for it.
                return cells;
            })
            .AddField<(Table table, int row, int col)>("row",
                NumberType,
                ctx => ctx.row)
            .AddField<(Table table, int row, int col)>("column",
                NumberType,
                ctx => ctx.col)
            .AddField<(Table table, int row, int col)>("type",
                StringType,
                ctx => ctx.table.Cells[ctx.row, ctx.col].CellType)

            // Text
            .AddField<(Table table, int row, int col)>("text",
                StringType,
                ctx => ctx.table.Cells[ctx.row, ctx.col].GetTextString(FormatOption.IgnoreMtextFormat),
                description: "Plain text with formatting removed")
            .AddField<(Table table, int row, int col)>("contents",
                StringType,
                ctx => ctx.table.Cells[ctx.row, ctx.col].TextString,
                description: "Text with formatting kept (may contain | characters - do not use directly in markdown tables, use text instead)")

            // Style & layout
            .AddField<(Table table, int row, int col)>("backgroundColor",
                ColorType,
                ctx => ctx.table.Cells[ctx.row, ctx.col].BackgroundColor)
            .AddField<(Table table, int row, int col)>("textHeight",
                NumberType,
                ctx => ctx.table.Cells[ctx.row, ctx.col].TextHeight)
            .AddField<(Table table, int row, int col)>("textStyle",
                ObjectReferenceType,
                ctx => ctx.table.Cells[ctx.row, ctx.col].TextStyleId)
            .AddField<(Table table, int row, int col)>("alignment",
                StringType,
                ctx => ctx.table.Cells[ctx.row, ctx.col].Alignment);
}
