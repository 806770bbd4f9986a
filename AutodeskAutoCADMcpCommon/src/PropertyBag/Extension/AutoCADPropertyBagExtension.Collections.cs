/*
 * Reads layers, entities, block definitions, attributes, image and underlay definitions, layouts,
 * plot settings and the current coordinate system out of an AutoCAD Database. The helpers open
 * objects through ObjectId.GetObject, so callers must run them inside an open transaction. Most of
 * the returned sequences are lazy LINQ queries, so the objects are opened only when the caller
 * enumerates them, and that must happen while the transaction is still open. The attribute helpers
 * and GetPlotSettings build their results at once instead.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.ComponentModel;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

public partial class AutoCADPropertyBagExtension : IPropertyBagExtension
{
    /// <summary>
    /// Yields every record in the layer table, opened for read. If the table cannot be cast to
    /// LayerTable, it yields an empty sequence.
    /// </summary>
    private IEnumerable<LayerTableRecord> GetLayers(Database database)
    {
        return (database.LayerTableId.GetObject(OpenMode.ForRead) as LayerTable)
        ?.Cast<ObjectId>()
        .Select(id => id.GetObject(OpenMode.ForRead))
        .OfType<LayerTableRecord>() ?? Enumerable.Empty<LayerTableRecord>();
    }

    /// <summary>
    /// Static, so it reads only from db and the application's system variables. On an exception,
    /// any fields already set stay on the result and Error carries the message.
    /// </summary>
    protected static CoordinateSystemData BuildCoordinateSystemBase(Database db)
    {
        var data = new CoordinateSystemData();

        try
        {
            // Use current space UCS by default. If TILEMODE is off and paper space itself is active (CVPORT 1), use PUCS*.
            var usePucs = !db.TileMode && Application.GetSystemVariable("CVPORT") is short cvport && cvport == 1;
            // TILEMODE off with CVPORT 1 means a layout's paper space is active, where the paper-space
            // PUCS* variables apply instead of UCS*; inside a floating viewport UCS* applies.
            if (usePucs)
            {
                data.UcsOrigin = new[] { db.Pucsorg.X, db.Pucsorg.Y, db.Pucsorg.Z };
                data.UcsXAxis = new[] { db.Pucsxdir.X, db.Pucsxdir.Y, db.Pucsxdir.Z };
                data.UcsYAxis = new[] { db.Pucsydir.X, db.Pucsydir.Y, db.Pucsydir.Z };
            }
            else
            {
                data.UcsOrigin = new[] { db.Ucsorg.X, db.Ucsorg.Y, db.Ucsorg.Z };
                data.UcsXAxis = new[] { db.Ucsxdir.X, db.Ucsxdir.Y, db.Ucsxdir.Z };
                data.UcsYAxis = new[] { db.Ucsydir.X, db.Ucsydir.Y, db.Ucsydir.Z };
            }

            // Compute Z axis from X and Y to form a right-handed basis
            var xDir = usePucs ? db.Pucsxdir : db.Ucsxdir;
            var yDir = usePucs ? db.Pucsydir : db.Ucsydir;
            // A cross product in this order gives a right-handed Z. For example, X (1,0,0) and Y
            // (0,1,0) give Z (0,0,1).
            var zDir = xDir.CrossProduct(yDir);
            data.UcsZAxis = new[] { zDir.X, zDir.Y, zDir.Z };

            // UCS orthographic reference view code (PUCSORTHOVIEW or UCSORTHOVIEW)
            var ucsOrthoView = (int)(usePucs ? db.PucsOrthographic : db.UcsOrthographic);
            // A code of zero, meaning no orthographic reference, is reported as null. Any other
            // code is passed through unchanged.
            data.UcsOrthographic = ucsOrthoView == 0 ? (int?)null : ucsOrthoView;

            // Retrieve WORLDUCS and UCSNAME via Application.GetSystemVariable
            var worldUcsVar = Application.GetSystemVariable("WORLDUCS");
            var ucsNameVar = Application.GetSystemVariable("UCSNAME");

            data.IsWorldUcs = worldUcsVar is short s && s == 1; // 1 => World UCS
            // If the variable is null, an empty string is reported instead.
            data.UcsName = ucsNameVar?.ToString() ?? string.Empty;
        }
        catch (System.Exception ex)
        {
            data.Error = $"Failed to read UCS geometry: {ex.Message}";
        }

        return data;
    }

    /// <summary>
    /// Returns model-space objects, then paper-space objects when TileMode is off. Objects that are
    /// not entities appear as null entries, because the cast result is not filtered.
    /// </summary>
    private IEnumerable<Entity> GetAllEntities(Database database)
    {
        var blockTable = database.BlockTableId.GetObject(OpenMode.ForRead) as BlockTable;
        var modelSpaceRecord = (blockTable?[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead) as BlockTableRecord);
        var result = modelSpaceRecord?.OfType<ObjectId>()
            .Select(id => id.GetObject(OpenMode.ForRead) as Entity) ?? Enumerable.Empty<Entity>();

        if (!database.TileMode)
        {
            // With TileMode off, the PaperSpace record is the active layout's paper space. Other
            // layouts' paper spaces are not included.
            var paperSpaceRecord = (blockTable?[BlockTableRecord.PaperSpace].GetObject(OpenMode.ForRead) as BlockTableRecord);
            var paperSpaceEntities = paperSpaceRecord?.OfType<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead) as Entity) ?? Enumerable.Empty<Entity>();
            return result.Concat(paperSpaceEntities);
        }

        return result;
    }

    /// <summary>
    /// Retrieves entities of the specified type from model space and (when in paper space) paper space.
    /// </summary>
    /// <typeparam name="T">The entity type to retrieve.</typeparam>
    /// <param name="database">The AutoCAD database.</param>
    /// <param name="objectIds">Optional pre-computed ObjectIds. If provided and not empty, the search is skipped.</param>
    /// <returns>An enumerable of entities of the specified type.</returns>
    protected IEnumerable<T> GetEntitiesOfType<T>(Database database, IEnumerable<ObjectId>? objectIds = null) where T : Entity
    {
        // A non-empty objectIds replaces the database search entirely. Ids of other types in it
        // are dropped by the as T cast and OfType, and the same OfType also removes null results.
        return (objectIds != null && objectIds.Any()
        ? objectIds
        : GetEntityIdsOfType<T>(database)
        ).Select(id => id.GetObject(OpenMode.ForRead) as T)
         .OfType<T>()
         ?? [];
    }

    /// <summary>
    /// Returns only ids, in the same order as GetAllEntities: model space first, then the active
    /// paper space when TileMode is off. The ids are filtered lazily as the caller enumerates.
    /// </summary>
    protected IEnumerable<ObjectId> GetEntityIdsOfType<T>(Database database) where T : Entity
    {
        // 1) Get Model Space entity ObjectIds of type T
        var blockTable = database.BlockTableId.GetObject(OpenMode.ForRead) as BlockTable;
        var modelSpaceRecord = (blockTable?[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead) as BlockTableRecord);
        var modelSpaceIds = modelSpaceRecord?.Cast<ObjectId>()
            .Where(id => id.IsOfType<T>()) ?? Enumerable.Empty<ObjectId>();

        // 2) If currently in paper space (TileMode == false), also get Paper Space ObjectIds of type T
        if (!database.TileMode)
        {
            var paperSpaceRecord = (blockTable?[BlockTableRecord.PaperSpace].GetObject(OpenMode.ForRead) as BlockTableRecord);
            var paperSpaceIds = paperSpaceRecord?.Cast<ObjectId>()
                .Where(id => id.IsOfType<T>()) ?? Enumerable.Empty<ObjectId>();

            return modelSpaceIds.Concat(paperSpaceIds);
        }

        return modelSpaceIds;
    }

    /// <summary>
    /// Skips layout records such as model space and each paper-space block. Every other record in
    /// the block table is returned, whatever its kind.
    /// </summary>
    private IEnumerable<BlockTableRecord> GetBlockDefinitions(Database database)
    {
        var blockTable = database.BlockTableId.GetObject(OpenMode.ForRead) as BlockTable;
        return blockTable?.OfType<ObjectId>()
            .Select(id => id.GetObject(OpenMode.ForRead) as BlockTableRecord)
            .Where(btr => btr != null && !btr.IsLayout)
            ?? Enumerable.Empty<BlockTableRecord>();
    }

    private static string? GetEffectiveBlockName(BlockReference? blockReference)
    {
        if (blockReference == null)
            return null;

        try
        {
            // For a dynamic block, BlockTableRecord can point to an anonymous representation,
            // while DynamicBlockTableRecord points to the definition the user sees. Preferring it
            // reports the definition's name.
            var effectiveId = blockReference.IsDynamicBlock
                ? blockReference.DynamicBlockTableRecord
                : blockReference.BlockTableRecord;

            if (effectiveId.IsNull)
                return blockReference.Name;

            var record = effectiveId.GetObject(OpenMode.ForRead) as BlockTableRecord;
            // The reference's own Name is the fallback when the id is null, the record cast fails,
            // or an exception is thrown.
            return record?.Name ?? blockReference.Name;
        }
        catch
        {
            return blockReference.Name;
        }
    }

    private IEnumerable<AttributeReference> GetAttributeReferences(BlockReference? blockReference)
    {
        if (blockReference == null)
            return Enumerable.Empty<AttributeReference>();

        try
        {
            // Ids that are invalid, null or erased are skipped before being opened. ToArray forces
            // the reads inside the try, so a failure returns an empty sequence instead of
            // surfacing later during enumeration.
            return blockReference.AttributeCollection
                .Cast<ObjectId>()
                .Where(id => id.IsValid && !id.IsNull && !id.IsErased)
                .Select(id => id.GetObject(OpenMode.ForRead))
                .OfType<AttributeReference>()
                .ToArray();
        }
        catch
        {
            return Enumerable.Empty<AttributeReference>();
        }
    }

    private IEnumerable<AttributeDefinition> GetAttributeDefinitions(BlockTableRecord? blockTableRecord)
    {
        if (blockTableRecord == null)
            return Enumerable.Empty<AttributeDefinition>();

        try
        {
            // Scans every entity in the block definition and keeps only the attribute definitions.
            // As above, ToArray keeps any failure inside the catch.
            return blockTableRecord
                .Cast<ObjectId>()
                .Where(id => id.IsValid && !id.IsNull && !id.IsErased)
                .Select(id => id.GetObject(OpenMode.ForRead))
                .OfType<AttributeDefinition>()
                .ToArray();
        }
        catch
        {
            return Enumerable.Empty<AttributeDefinition>();
        }
    }

    private string? GetAttributeReferenceValue(AttributeReference? attributeReference)
    {
        if (attributeReference == null)
            return null;

        try
        {
            // A multiline attribute keeps its text in an MText object. Non-empty MText contents
            // win; otherwise, or if reading the MText throws, the single-line TextString is
            // returned.
            if (attributeReference.IsMTextAttribute)
            {
                var mtext = attributeReference.MTextAttribute;
                if (mtext != null && !string.IsNullOrEmpty(mtext.Contents))
                    return mtext.Contents;
            }
        }
        catch
        {
        }

        return attributeReference.TextString;
    }

    private string? GetAttributeDefinitionValue(AttributeDefinition? attributeDefinition)
    {
        if (attributeDefinition == null)
            return null;

        try
        {
            // Same precedence as for attribute references: non-empty MText contents first, then
            // TextString.
            if (attributeDefinition.IsMTextAttributeDefinition)
            {
                var mtext = attributeDefinition.MTextAttributeDefinition;
                if (mtext != null && !string.IsNullOrEmpty(mtext.Contents))
                    return mtext.Contents;
            }
        }
        catch
        {
        }

        return attributeDefinition.TextString;
    }

    private IEnumerable<RasterImageDef> GetRasterImageDefs(Database database)
    {
        try
        {
            // A null id means the drawing has no image dictionary, so there is nothing to list.
            var imageDictionaryId = RasterImageDef.GetImageDictionary(database);
            if (imageDictionaryId.IsNull)
                return Enumerable.Empty<RasterImageDef>();

            var imageDictionary = imageDictionaryId.GetObject(OpenMode.ForRead) as DBDictionary;
            if (imageDictionary == null)
                return Enumerable.Empty<RasterImageDef>();

            // Only null ids are filtered out here. The entries are opened lazily when enumerated,
            // after the try has already returned, so this catch does not cover failures while
            // opening them.
            return imageDictionary
                .Cast<System.Collections.DictionaryEntry>()
                .Where(entry => entry.Value is ObjectId objectId && !objectId.IsNull)
                .Select(entry => ((ObjectId)entry.Value).GetObject(OpenMode.ForRead))
                .OfType<RasterImageDef>();
        }
        catch
        {
            return Enumerable.Empty<RasterImageDef>();
        }
    }

    private IEnumerable<T> GetUnderlays<T>(Database database) where T : UnderlayDefinition
    {
        // The dictionary key is looked up from the definition type. A null or empty key yields an
        // empty sequence, without searching the named object dictionary.
        var dictionaryKey = UnderlayDefinition.GetDictionaryKey(typeof(T));
        if (string.IsNullOrEmpty(dictionaryKey))
            return Enumerable.Empty<T>();

        return GetNamedObjectDictionaryItems<T>(database, dictionaryKey);
    }

    private IEnumerable<PdfDefinition> GetPdfUnderlays(Database database)
    {
        return GetUnderlays<PdfDefinition>(database);
    }

    private IEnumerable<DwfDefinition> GetDwfUnderlays(Database database)
    {
        return GetUnderlays<DwfDefinition>(database);
    }

    private IEnumerable<DgnDefinition> GetDgnUnderlays(Database database)
    {
        return GetUnderlays<DgnDefinition>(database);
    }

    private IEnumerable<PointCloudDefEx> GetPointCloudDefinitionsEx(Database database)
    {
        // Point cloud definitions are read from a fixed named-object-dictionary key rather than
        // from a key derived from the type.
        return GetNamedObjectDictionaryItems<PointCloudDefEx>(database, "ACAD_POINTCLOUD_EX_DICT");
    }

    private IEnumerable<DataLink> GetDataLinks(Database database)
    {
        // Data links are likewise read from a fixed named-object-dictionary key.
        return GetNamedObjectDictionaryItems<DataLink>(database, "ACAD_DATALINK");
    }

    private IEnumerable<Layout> GetLayouts(Database database)
    {
        try
        {
            var layoutDictionary = database.LayoutDictionaryId.GetObject(OpenMode.ForRead) as DBDictionary;
            // Every entry in the layout dictionary that opens as a Layout is returned, including
            // the model layout. A null dictionary yields an empty sequence.
            return layoutDictionary?
                .Cast<System.Collections.DictionaryEntry>()
                .Where(entry => entry.Value is ObjectId)
                .Select(entry => ((ObjectId)entry.Value).GetObject(OpenMode.ForRead))
                .OfType<Layout>()
                ?? Enumerable.Empty<Layout>();
        }
        catch
        {
            return Enumerable.Empty<Layout>();
        }
    }

    /// <summary>
    /// Layout derives from PlotSettings, so the layouts' own settings come first, followed by the
    /// named page setups from the plot settings dictionary.
    /// </summary>
    private IEnumerable<PlotSettings> GetPlotSettings(Database database)
    {
        try
        {
            var plotSettings = new List<PlotSettings>();

            var layoutDictionary = database.LayoutDictionaryId.GetObject(OpenMode.ForRead) as DBDictionary;
            if (layoutDictionary != null)
            {
                // AddRange enumerates the query immediately, so every object here is opened inside
                // the try. If any read fails, the whole method returns an empty sequence rather
                // than a partial list.
                plotSettings.AddRange(
                    layoutDictionary
                        .Cast<System.Collections.DictionaryEntry>()
                        .Where(entry => entry.Value is ObjectId)
                        .Select(entry => ((ObjectId)entry.Value).GetObject(OpenMode.ForRead))
                        .OfType<PlotSettings>());
            }

            var plotSettingsDictionary = database.PlotSettingsDictionaryId.GetObject(OpenMode.ForRead) as DBDictionary;
            if (plotSettingsDictionary != null)
            {
                plotSettings.AddRange(
                    plotSettingsDictionary
                        .Cast<System.Collections.DictionaryEntry>()
                        .Where(entry => entry.Value is ObjectId)
                        .Select(entry => ((ObjectId)entry.Value).GetObject(OpenMode.ForRead))
                        .OfType<PlotSettings>());
            }

            return plotSettings;
        }
        catch
        {
            return Enumerable.Empty<PlotSettings>();
        }
    }
}
