/*
 * Builds and registers property-bag JSON schemas for Civil 3D sample line groups, sample lines and
 * sections, mapping each schema field to a lambda that reads it from the entity. It also registers
 * a lookup for each type name that finds that type's instances in a database. These objects are
 * not collected directly; each lookup starts from the document's alignment ids and walks down
 * through Utils.GetAllIdsFromCollection, from alignments to sample line groups, to sample lines,
 * to sections. GetEntitiesOfType then opens the final ids as the requested type. Two helpers read
 * vertex locations and section view group names and return null or an empty array instead of
 * throwing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

/// <summary>
/// Property bag extension for Civil3D applications
/// </summary>
public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Builds two schemas, for sample line groups and for sample lines, both inheriting the
    /// "civil3d_entity" base schema. Reference fields return raw ObjectId values or ObjectId
    /// arrays, while their declared type is the object shape with an optional name and a handle.
    /// Each schema is built and then registered under its type name, together with a function that
    /// finds its entities.
    /// </summary>
    private void RegisterSampleLineSchema()
    {
        // Register CivilSampleLineGroup specific schema
        JsonSchemaBuilder.
            Create<SampleLineGroup>()
            .WithDescription("Civil3D sample line group controlling a set of related sample lines")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")

            // Parent Alignment - required property
            .AddField<SampleLineGroup>("parentAlignment", "object{name?:string, handle:string}",
                (obj) => obj.ParentAlignmentId)

            // Default Sample Line Style - required property
            .AddField<SampleLineGroup>("defaultSampleLineStyle", "object{name?:string, handle:string}",
                (obj) => obj.DefaultSamplineStyleId)

            // Default Sample Line Label Style - required property
            .AddField<SampleLineGroup>("defaultSampleLineLabelStyle", "object{name?:string, handle:string}",
                (obj) => obj.DefaultSamplineLabelStyleId)

            // Sample Lines reference ids IdCollection - required property
            .AddField<SampleLineGroup>("sampleLines", "array[object{name?:string, handle:string}]",
                (obj) =>
                {
                    // The id collection is cast to ObjectId and copied into a typed array. Because
                    // of the null-conditional, a null collection makes the field value null rather
                    // than an empty array.
                    var objIds = obj.GetSampleLineIds();
                    return objIds?.Cast<ObjectId>().ToArray();
                })

            // SectionViewGroupCollection - required property
            .AddField<SampleLineGroup>("sectionViewGroups", "array[string]",
                (obj) => ExtractSectionViewGroupNames(obj))

            // MassHaulViewCollection - required property
            .AddField<SampleLineGroup>("massHaulViews", "array[object{name?:string, handle:string}]",
                (obj) =>
                {
                    // Same pattern as the sample line ids, so a group with a null mass haul view
                    // collection reports null for this field.
                    var objIds = obj.GetMassHaulViewIds();
                    return objIds?.Cast<ObjectId>().ToArray();
                })

            .Build()

            // Register Civil3D sample line group entities (groups)
            .Register("civil3d_samplelinegroup", (db) =>
            {
                // Civil3D groups are found as part of alignment collection
                var civilDoc = CivilDocument.GetCivilDocument(db);

                // Get all sample line groups via Alignments
                ObjectIdCollection sampleLineGroupIds = new ObjectIdCollection(Utils.GetAllIdsFromCollection<Alignment>(db, civilDoc.GetAlignmentIds(),
                    (Alignment alignment) => alignment.GetSampleLineGroupIds()).ToArray());

                // The group ids were wrapped in an ObjectIdCollection and are cast back to a
                // sequence here, because GetEntitiesOfType takes ObjectId values and opens each
                // one as a SampleLineGroup.
                return GetEntitiesOfType<SampleLineGroup>(db, sampleLineGroupIds.Cast<ObjectId>());
            });

        // Register SampleLine specific schema
        JsonSchemaBuilder.
            Create<SampleLine>()
            .WithDescription("Civil3D sample line used for obtaining elevational information from terrain models")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")

            // Sample Line Group - required property
            .AddField<SampleLine>("group", "object{name?:string, handle:string}",
                (obj) => obj.GroupId)

            // Number field - required property
            .AddField<SampleLine>("number", "number",
                (obj) => obj.Number)

            // LockToStation field - required property
            .AddField<SampleLine>("lockToStation", "boolean",
                (obj) => obj.LockToStation)

            // Station - required property
            .AddField<SampleLine>("station", "number",
                (obj) => obj.Station)
            // VertexCollection count
            .AddField<SampleLine>("verticesCount", "number",
                (obj) => obj.Vertices.Count)
            // start vertex
            .AddField<SampleLine>("startVertex", "array[number]",
                (obj) => ExtractSampleLineVertex(obj, 0))
            // end vertex
            .AddField<SampleLine>("endVertex", "array[number]",
                (obj) => ExtractSampleLineVertex(obj, -1))
            // SectionViewIdCollection - required property
            .AddField<SampleLine>("sectionViews", "array[object{name?:string, handle:string}]",
                (obj) =>
                {
                     // Typed copy of the section view ids; a null collection gives a null field
                     // value.
                     var objIds = obj.GetSectionViewIds();
                     return objIds?.Cast<ObjectId>().ToArray();
                })
            // SectionIdCollection - required property
            .AddField<SampleLine>("sections", "array[object{name?:string, handle:string}]",
                (obj) =>
                {
                     // Typed copy of the section ids, with the same null handling as the section
                     // views.
                     var objIds = obj.GetSectionIds();
                     return objIds?.Cast<ObjectId>().ToArray();
                })

            .Build()

            // Register Civil3D sample line entities
            .Register("civil3d_sampleline", (db) =>
            {
                // Civil3D sample lines are found within sample line groups via alignments, not directly in database
                var civilDoc = CivilDocument.GetCivilDocument(db);

                // Get all sample line groups via Alignments
                ObjectIdCollection sampleLineGroupIds = new ObjectIdCollection(Utils.GetAllIdsFromCollection<Alignment>(db, civilDoc.GetAlignmentIds(),
                    (Alignment alignment) => alignment.GetSampleLineGroupIds()).ToArray());

                // This is the second level of the walk, collecting the sample line ids of every
                // group found above. A sample line is therefore returned only if its group hangs
                // off an alignment listed by the Civil document.
                var objectIds = Utils.GetAllIdsFromCollection<SampleLineGroup>(db, sampleLineGroupIds,
                (SampleLineGroup group) => group.GetSampleLineIds());

                // Opens the collected ids as SampleLine entities for the registered
                // "civil3d_sampleline" type.
                return GetEntitiesOfType<SampleLine>(db, objectIds);
            });
    }

    // Helper method for extracting sample line vertex coordinates safely
    private object? ExtractSampleLineVertex(object obj, int index)
    {
        // Input that is not a SampleLine gives null, so the field is empty instead of failing.
        if (obj is not SampleLine sampleLine)
            return null;

        try
        {
            var vertices = sampleLine.Vertices;
            if (vertices != null && vertices.Count > 0)
            {
                // An index of -1 selects the last vertex, and any other index is used as given.
                // For example, with 5 vertices, -1 becomes 4 and 0 stays 0, so startVertex and
                // endVertex are the same vertex when there is only one.
                int vertexIndex = index == -1 ? vertices.Count - 1 : index;
                // Any negative index other than -1, or an index at or past Count, fails this check
                // and falls through to null.
                if (vertexIndex >= 0 && vertexIndex < vertices.Count)
                {
                    var vertex = vertices[vertexIndex];
                    // A null vertex entry is skipped. Otherwise its Location is returned, which
                    // the schema declares as a number array.
                    if (vertex != null)
                        return vertex.Location;
                }
            }
            // Reached when the vertex collection is null or empty, when the index is out of range,
            // or when the vertex is null.
            return null;
        }
        catch (Exception ex)
        {
            // Any exception raised while reading the vertices is written to the console and turned
            // into null. A single unreadable sample line then yields an empty field rather than
            // breaking the whole read.
            Console.WriteLine($"Error extracting sample line vertex: {ex.Message}");
            return null;
        }
    }

    // Helper method for extracting section view group names safely
    private object? ExtractSectionViewGroupNames(object obj)
    {
        // Unlike the vertex helper, a wrong input type gives an empty array here, matching the
        // field's array type.
        if (obj is not SampleLineGroup sampleLineGroup)
            return Array.Empty<string>();

        try
        {
            var names = new List<string>();
            var svgCollection = sampleLineGroup.SectionViewGroups;
            if (svgCollection != null)
            {
                for (int i = 0; i < svgCollection.Count; i++)
                {
                    // The try is per item, so a failure reading one section view group skips only
                    // that entry and keeps the names already collected.
                    try
                    {
                        var svg = svgCollection[i];
                        // Null groups and groups with a null or empty name are left out, so the
                        // result can have fewer entries than the collection's Count.
                        if (svg != null && !string.IsNullOrEmpty(svg.Name))
                        {
                            names.Add(svg.Name);
                        }
                    }
                    catch
                    {
                        // Skip this collection item if any error occurs
                        continue;
                    }
                }
            }
            // Returns the names in collection order.
            return names.ToArray();
        }
        catch (Exception ex)
        {
            // This outer catch covers failures reading SectionViewGroups or its Count. It logs the
            // error and returns an empty array so the field still matches its declared array type.
            Console.WriteLine($"Error extracting section view group names: {ex.Message}");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Registers the section schema and a three-level lookup: alignments give sample line groups,
    /// groups give sample lines, and sample lines give sections. sourceType and updateMode carry
    /// descriptions listing their possible values. startPoint reads SectionPoints index 0 and
    /// endPoint reads index Count minus 1, so with 3 section points endPoint is the location at
    /// index 2. Each level's ids are passed straight into the next GetAllIdsFromCollection call.
    /// GetEntitiesOfType opens the resulting ids as Section entities under "civil3d_section".
    /// </summary>
    private void RegisterSectionSchema()
    {
        // Register Civil3D Section specific schema
        JsonSchemaBuilder.Create<Section>()
            .WithDescription("Civil3D section cutting across the centerline alignment of a corridor")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")
            .AddField<Section>("sampleLine", "object{name?:string, handle:string}", (obj) => obj.SampleLineId)
            .AddField<Section>("source", "object{name?:string, handle:string}", (obj) => obj.SourceId)
            .AddField<Section>("corridorSurface", "object{name?:string, handle:string}", (obj) => obj.CorridorSurfaceId)
            .AddField<Section>("station", "number", (obj) => obj.Station)
            .AddField<Section>("sourceType", "string", (obj) => obj.SourceType, "Section source type (TinSurface, GridSurface, Corridor, Grading, PipeNetwork, Material)")
            .AddField<Section>("updateMode", "string", (obj) => obj.UpdateMode, "Section update mode (Dynamic, Static)")
            .AddField<Section>("leftOffset", "number", (obj) => obj.LeftOffset)
            .AddField<Section>("rightOffset", "number", (obj) => obj.RightOffset)
            .AddField<Section>("leftSwathWidth", "number", (obj) => obj.LeftSwathWidth)
            .AddField<Section>("rightSwathWidth", "number", (obj) => obj.RightSwathWidth)
            .AddField<Section>("minimumElevation", "number", (obj) => obj.MinmumElevation)
            .AddField<Section>("maximumElevation", "number", (obj) => obj.MaximumElevation)
            .AddField<Section>("sourceName", "string", (obj) => obj.SourceName)
            .AddField<Section>("sectionPointsCount", "number", (obj) => obj.SectionPoints.Count)
            .AddField<Section>("startPoint", "array[number]", (obj) => obj.SectionPoints[0].Location, "Location of the first section point")
            .AddField<Section>("endPoint", "array[number]", (obj) => obj.SectionPoints[obj.SectionPoints.Count - 1].Location, "Location of the last section point")
            .Build()

            // Register Civil3D section entities
            .Register("civil3d_section", (db) =>
            {
                // Civil3D sections are found within sample line groups via alignments, not directly in database
                var civilDoc = CivilDocument.GetCivilDocument(db);

                // Get all sample line groups via Alignments
                var sampleLineGroupIds = Utils.GetAllIdsFromCollection<Alignment>(db, civilDoc.GetAlignmentIds(),
                    (Alignment alignment) => alignment.GetSampleLineGroupIds());

                // Get all sample lines via Sample Line Group
                var sampleLineIds = Utils.GetAllIdsFromCollection<SampleLineGroup>(db, sampleLineGroupIds,
                    (SampleLineGroup group) => group.GetSampleLineIds());

                // Get sections via Sample Lines
                var sectionIds = Utils.GetAllIdsFromCollection<SampleLine>(db, sampleLineIds,
                    (SampleLine sampleLine) => sampleLine.GetSectionIds());

                // Use the base method to get entities
                return GetEntitiesOfType<Section>(db, sectionIds);
            });
    }
}
