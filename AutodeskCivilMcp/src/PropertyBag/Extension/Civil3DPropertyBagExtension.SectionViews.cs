/*
 * Registers a JSON schema for Civil 3D section views and supplies the row builders behind its
 * labels and labelGroups levels. Registration pairs the field layout with an enumerator that walks
 * the drawing from alignments down to sample lines and returns their section views. When a section
 * view is serialized, the label resolvers gather several id collections through guarded getters,
 * merge and deduplicate them, and turn each id into a dictionary row with id, name and type. Name
 * and type are read by opening each object for read, and failures at each step yield empty arrays
 * or null values instead of exceptions.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
    /// <summary>
    /// AutoCAD context property bag extension for Civil 3D
    /// </summary>
    public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
    {
        /// <summary>
        /// Builds the section view schema from scalar fields read straight off the entity plus
        /// nested levels whose rows come from custom resolvers. Each level field reads a key from
        /// the row objects its resolver returns, so a key name here must match the key the resolver
        /// writes, as with the "id", "name" and "type" keys set in BuildLabelRowsFromIds.
        /// </summary>
        private void RegisterSectionViewSchema()
        {
            // The top and bottom band levels share one field layout and differ only in the
            // top flag passed to the resolver.
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<SectionView>()
                    .WithDescription("Civil3D section view entity representing a sampled cross-section graph")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("civil3d_entity")
                        .AddField<SectionView>("sampleLine", "object{name?:string, handle:string}", obj => obj.SampleLineId)
                    .AddField<SectionView>("sectionViewGroupName", "string", obj => ExtractSectionViewGroupName(obj))
                    .AddField<SectionView>("location", "array[number]", obj => obj.Location)
                    .AddField<SectionView>("leftWidth", "number", obj => obj.OffsetLeft)
                    .AddField<SectionView>("rightWidth", "number", obj => obj.OffsetRight)
                    .AddField<SectionView>("isElevationRangeAutomatic", "boolean", obj => obj.IsElevationRangeAutomatic)
                    .AddField<SectionView>("elevationMin", "number", obj => obj.ElevationMin)
                    .AddField<SectionView>("elevationMax", "number", obj => obj.ElevationMax)
                    .AddField<SectionView>("isOffsetRangeAutomatic", "boolean", obj => obj.IsOffsetRangeAutomatic)
                    .AddLevel<object>("profileGradePoints", level => level
                        .WithCustomResolver(obj => ExtractSectionProfileGradePointRows(obj as SectionView))
                        .AddField<object>("type", "string", row => GetField(row, "type"))
                        .AddField<object>("alignment", "object{name?:string, handle:string}", row => GetField(row, "alignment"))
                        .AddField<object>("isShow", "boolean", row => GetField(row, "isShow"))
                        .AddField<object>("profile", "object{name?:string, handle:string}", row => GetField(row, "profile"))
                        .AddField<object>("markerStyle", "object{name?:string, handle:string}", row => GetField(row, "markerStyle")))
                    .AddLevel<object>("graphOverrides", level => level
                        .WithCustomResolver(obj => ExtractSectionGraphOverrideRows(obj as SectionView))
                        .AddField<object>("type", "string", row => GetField(row, "type"))
                        .AddField<object>("draw", "boolean", row => GetField(row, "draw"))
                        .AddField<object>("useOverrideStyle", "boolean", row => GetField(row, "useOverrideStyle"))
                        .AddField<object>("overrideStyleName", "string", row => GetField(row, "overrideStyleName"))
                        .AddField<object>("overrideStyle", "object{name?:string, handle:string}", row => GetField(row, "overrideStyle"))
                        .AddField<object>("section", "object{name?:string, handle:string}", row => GetField(row, "section"))
                        .AddField<object>("sectionName", "string", row => GetField(row, "sectionName"))
                        .AddField<object>("labelGroupIds", "array[object{name?:string, handle:string}]", row => GetField(row, "labelGroupIds")))
                    .AddLevel<object>("topBandItems", level => level
                        .WithCustomResolver(obj => ExtractBandRows(obj as SectionView, top: true))
                        .AddField<object>("type", "string", row => GetField(row, "type"))
                        .AddField<object>("bandType", "string", row => GetField(row, "bandType"))
                        .AddField<object>("style", "object{name?:string, handle:string}", row => GetField(row, "style"))
                        .AddField<object>("showLabels", "boolean", row => GetField(row, "showLabels"))
                        .AddField<object>("gap", "number", row => GetField(row, "gap"))
                        .AddField<object>("section1", "object{name?:string, handle:string}", row => GetField(row, "section1"))
                        .AddField<object>("section2", "object{name?:string, handle:string}", row => GetField(row, "section2"))
                        .AddField<object>("sampleLine", "object{name?:string, handle:string}", row => GetField(row, "sampleLine")))
                    .AddLevel<object>("bottomBandItems", level => level
                        .WithCustomResolver(obj => ExtractBandRows(obj as SectionView, top: false))
                        .AddField<object>("type", "string", row => GetField(row, "type"))
                        .AddField<object>("bandType", "string", row => GetField(row, "bandType"))
                        .AddField<object>("style", "object{name?:string, handle:string}", row => GetField(row, "style"))
                        .AddField<object>("showLabels", "boolean", row => GetField(row, "showLabels"))
                        .AddField<object>("gap", "number", row => GetField(row, "gap"))
                        .AddField<object>("section1", "object{name?:string, handle:string}", row => GetField(row, "section1"))
                        .AddField<object>("section2", "object{name?:string, handle:string}", row => GetField(row, "section2"))
                        .AddField<object>("sampleLine", "object{name?:string, handle:string}", row => GetField(row, "sampleLine")))
                    .AddLevel<object>("labels", level => level
                        .WithCustomResolver(obj => ExtractSectionViewLabels(obj as SectionView))
                        .AddField<object>("id", "object{name?:string, handle:string}", row => GetField(row, "id"))
                        .AddField<object>("name", "string", row => GetField(row, "name"))
                        .AddField<object>("type", "string", row => GetField(row, "type")))
                    .AddLevel<object>("labelGroups", level => level
                        .WithCustomResolver(obj => ExtractSectionViewLabelGroups(obj as SectionView))
                        .AddField<object>("id", "object{name?:string, handle:string}", row => GetField(row, "id"))
                        .AddField<object>("name", "string", row => GetField(row, "name"))
                        .AddField<object>("type", "string", row => GetField(row, "type")))
                    .Build(),
                "civil3d_sectionview",
                db =>
                {
                    // The Civil document supplies the alignment ids that start the walk, so this
                    // enumerator finds a section view only by going through an alignment, its
                    // sample line groups and their sample lines.
                    var doc = CivilDocument.GetCivilDocument(db);

                    // Each helper call maps one level of ids to the next: here alignment ids
                    // become sample line group ids.
                    var sampleLineGroupIds = Utils.GetAllIdsFromCollection<Alignment>(db, doc.GetAlignmentIds(), alignment => alignment.GetSampleLineGroupIds());
                    // Second step of the chain: sample line group ids become sample line ids.
                    var sampleLineIds = Utils.GetAllIdsFromCollection<SampleLineGroup>(db, sampleLineGroupIds, sampleLineGroup => sampleLineGroup.GetSampleLineIds());
                    // Third step: sample line ids become the section view ids that are handed on
                    // below.
                    var sectionViewIds = Utils.GetAllIdsFromCollection<SampleLine>(db, sampleLineIds, sampleLine => sampleLine.GetSectionViewIds());
                    return GetEntitiesOfType<SectionView>(db, sectionViewIds);
                });
        }

        /// <summary>
        /// Resolver for the labels level. It merges six label id collections read from the section
        /// view into one list without repeats and returns one row per id.
        /// </summary>
        private static object ExtractSectionViewLabels(SectionView? sectionView)
        {
            // The resolver passes obj as SectionView, which is null when the object is some other
            // type, so that case yields no rows rather than throwing.
            if (sectionView == null)
                return System.Array.Empty<object>();

            // Each getter is wrapped on its own, so one that throws or returns null drops only its
            // own ids and the other collections still reach the merge.
            var labelIds = MergeObjectIdArrays(
                TryGetObjectIds(() => sectionView.GetSectionViewOffsetElevationLabelIds()),
                TryGetObjectIds(() => sectionView.GetSectionProjectionLabelIds()),
                TryGetObjectIds(() => sectionView.GetSectionCrossingLabelIds()),
                TryGetObjectIds(() => sectionView.GetSectionViewDepthLabelIds()),
                TryGetObjectIds(() => sectionView.GetPipeSectionLabelIds()),
                TryGetObjectIds(() => sectionView.GetStructureSectionLabelIds()));

            return BuildLabelRowsFromIds(labelIds);
        }

        /// <summary>
        /// Resolver for the labelGroups level, following the same pattern as the labels level but
        /// over five label group collections.
        /// </summary>
        private static object ExtractSectionViewLabelGroups(SectionView? sectionView)
        {
            if (sectionView == null)
                return System.Array.Empty<object>();

            // Example: if offset groups give [A, B] and segment groups give [B, C], the merge
            // yields A, B, C, so three rows are built because the second B is removed.
            var groupIds = MergeObjectIdArrays(
                TryGetObjectIds(() => sectionView.GetSectionOffsetLabelGroupIds()),
                TryGetObjectIds(() => sectionView.GetSectionSegmentLabelGroupIds()),
                TryGetObjectIds(() => sectionView.GetSectionMinorOffsetLabelGroupIds()),
                TryGetObjectIds(() => sectionView.GetSectionGradeBreakLabelGroupIds()),
                TryGetObjectIds(() => sectionView.GetSectionCorridorPointLabelGroupIds()));

            return BuildLabelRowsFromIds(groupIds);
        }

        /// <summary>
        /// Turns ids into the dictionary rows that the labels and labelGroups levels read through
        /// GetField with the keys id, name and type.
        /// </summary>
        private static object BuildLabelRowsFromIds(ObjectId[] ids)
        {
            // A null or empty input gives an empty array, so the level serializes with no rows.
            if (ids == null || ids.Length == 0)
                return System.Array.Empty<object>();

            // The capacity equals the id count because each id yields exactly one row.
            var rows = new List<object>(ids.Length);
            foreach (var id in ids)
            {
                // The raw ObjectId is stored as is. Name and type may be null when the object
                // can't be opened or has no Name property, but the row is kept either way.
                rows.Add(new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["name"] = GetObjectName(id),
                    ["type"] = GetObjectTypeName(id)
                });
            }

            return rows.ToArray();
        }

        /// <summary>
        /// Reads one id collection through a deferred getter, so the API call itself runs inside
        /// the try block below.
        /// </summary>
        private static ObjectId[] TryGetObjectIds(Func<ObjectIdCollection?> getter)
        {
            if (getter == null)
                return System.Array.Empty<ObjectId>();

            try
            {
                var ids = getter();
                // A null collection and an empty one both map to an empty array, so callers never
                // receive null.
                if (ids == null || ids.Count == 0)
                    return System.Array.Empty<ObjectId>();

                // The cast is needed because ObjectIdCollection is non-generic. Invalid ids are
                // dropped here and filtered again during the merge.
                return ids.Cast<ObjectId>().Where(id => id.IsValid).ToArray();
            }
            catch
            {
                // Any exception from the getter, including one raised by the Civil 3D call, is
                // swallowed and yields an empty array.
                return System.Array.Empty<ObjectId>();
            }
        }

        /// <summary>
        /// Concatenates the id arrays in argument order, skipping null or empty ones, and removes
        /// invalid and repeated ids.
        /// </summary>
        private static ObjectId[] MergeObjectIdArrays(params ObjectId[][] arrays)
        {
            if (arrays == null || arrays.Length == 0)
                return System.Array.Empty<ObjectId>();

            // Distinct relies on ObjectId equality, so an object reached through two collections
            // appears only once.
            return arrays
                .Where(arr => arr != null && arr.Length > 0)
                .SelectMany(arr => arr)
                .Where(id => id.IsValid)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Reads a Name property by reflection, so any object type with a public Name works without
        /// a type check.
        /// </summary>
        private static string? GetObjectName(ObjectId id)
        {
            try
            {
                // The object is opened for read here, and GetObjectTypeName opens the same id
                // again separately.
                var entity = id.GetObject(OpenMode.ForRead);
                // GetProperty returns null when the runtime type has no public Name, which leads
                // to a null name. It throws when more than one match exists, and the catch turns
                // that into null as well.
                var nameProperty = entity?.GetType().GetProperty("Name");
                // The value goes through ToString, so a Name that isn't a string comes back in its
                // text form.
                return nameProperty?.GetValue(entity)?.ToString();
            }
            catch
            {
                // Any failure to open or read the object gives null instead of stopping the row
                // build.
                return null;
            }
        }

        /// <summary>
        /// Returns the runtime .NET class name of the opened object, not a Civil 3D display name.
        /// </summary>
        private static string? GetObjectTypeName(ObjectId id)
        {
            try
            {
                var entity = id.GetObject(OpenMode.ForRead);
                return entity?.GetType().Name;
            }
            catch
            {
                // Returns null on failure, matching GetObjectName, so both text fields of a row
                // can be null while its id is kept.
                return null;
            }
        }
    }
}
