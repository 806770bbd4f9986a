/*
 * Turns Civil3D alignments and assemblies into plain data for property bags. The two alignment
 * extractors walk `alignment.Entities` and each entity's sub-entities. One sums the counts. The
 * other builds one dictionary per sub-entity, with stations, length and 2D end points, plus extra
 * keys for arcs and spirals. Both return 0 or an empty array when the input is not an `Alignment`
 * or anything throws, and log the message to the console. `RegisterAssemblySchema` builds a nested
 * schema over an assembly's offset assemblies, groups and subassemblies, and registers it with a
 * provider that reads the civil document's assembly collection.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
    /// <summary>
    /// Extension for managing AutoCAD Civil3D entity property bags.
    /// Provides resolvers for Civil3D-specific entity types and properties.
    /// Inherits AutoCAD extensions and adds Civil3D functionality.
    /// </summary>
    public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
    {
        /// <summary>
        /// Adds up `SubEntityCount` over every entity in `alignment.Entities`, so entities with 1
        /// and 3 sub-entities give 4. The result is a boxed `int`. A result of 0 can mean an empty
        /// alignment, a non-alignment argument or a caught exception.
        /// </summary>
        private object ExtractAlignmentSubEntityCount(object obj)
        {
            var alignment = obj as Alignment;
            // A failed cast yields null, so anything other than an `Alignment` counts as zero
            // sub-entities rather than throwing.
            if (alignment == null) return 0;
            
            try
            {
                int totalSubEntities = 0;
                foreach (AlignmentEntity entity in alignment.Entities)
                {
                    totalSubEntities += entity.SubEntityCount;
                }
                return totalSubEntities;
            }
            catch (Exception ex)
            {
                // The failure is only logged, and callers see 0 instead of an exception.
                Console.WriteLine($"Error counting alignment sub-entities: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Flattens the alignment into one array of dictionaries, in entity order and then
        /// sub-entity index order. When neither method throws, its length equals
        /// `ExtractAlignmentSubEntityCount` for the same alignment. Any exception discards the
        /// entries gathered so far and yields an empty array, not a partial one.
        /// </summary>
        private object ExtractAlignmentGeometryEntities(object obj)
        {
            var alignment = obj as Alignment;
            // A non-alignment argument gets an empty array, the same shape as the normal result,
            // so callers need no null check.
            if (alignment == null) return new object[] { };
            
            try
            {
                var geometryEntities = new List<object>();
                
                foreach (AlignmentEntity entity in alignment.Entities)
                {
                    // Sub-entities are read by index from 0 to `SubEntityCount` - 1, and each one
                    // becomes one output entry.
                    for (int i = 0; i < entity.SubEntityCount; i++)
                    {
                        var subEntity = entity[i];
                        // Every entry gets these keys whatever its type. Points keep only X and Y,
                        // so `startPoint` is a two-element array such as `[1000.0, 2000.0]`.
                        var entityData = new Dictionary<string, object>
                        {
                            ["type"] = subEntity.SubEntityType.ToString(),
                            ["startStation"] = subEntity.StartStation,
                            ["endStation"] = subEntity.EndStation,
                            ["length"] = subEntity.Length,
                            ["startPoint"] = new[] { subEntity.StartPoint.X, subEntity.StartPoint.Y },
                            ["endPoint"] = new[] { subEntity.EndPoint.X, subEntity.EndPoint.Y }
                        };

                        // Add type-specific properties
                        switch (subEntity.SubEntityType)
                        {
                            // The cast is valid because the switch checked the type tag first.
                            // Arcs add `radius`, the `clockwise` flag and a two-element
                            // `centerPoint`.
                            case AlignmentSubEntityType.Arc:
                                var arc = (AlignmentSubEntityArc)subEntity;
                                entityData["radius"] = arc.Radius;
                                entityData["clockwise"] = arc.Clockwise;
                                entityData["centerPoint"] = new[] { arc.CenterPoint.X, arc.CenterPoint.Y };
                                break;
                            case AlignmentSubEntityType.Spiral:
                                // Spirals add their A parameter under the key "A", and the
                                // `SpiralDefinition` enum name as text under `spiralType`.
                                var spiral = (AlignmentSubEntitySpiral)subEntity;
                                entityData["A"] = spiral.A;
                                entityData["spiralType"] = spiral.SpiralDefinition.ToString(); // Spiral definition type
                                break;
                        }

                        // Types without a case in the switch, such as plain lines, are added with
                        // only the common keys.
                        geometryEntities.Add(entityData);
                    }
                }
                
                // The list is copied to an `object[]` so the result has the same array type as the
                // empty fallbacks.
                return geometryEntities.ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting alignment geometry entities: {ex.Message}");
                // As in the counter, the error is logged and swallowed, and the caller gets an
                // empty array.
                return new object[] { };
            }
        }

        /// <summary>
        /// Helper method to determine if an alignment is a rail alignment based on its alignment type
        /// </summary>
        private bool IsRailAlignment(Alignment alignment)
        {
            // Only the `Rail` alignment type counts as rail. Every other `AlignmentType` value
            // returns false.
            return alignment.AlignmentType == AlignmentType.Rail;
        }

        /// <summary>
        /// Builds a schema for `Assembly` on top of `civil3d_entity`. It has scalar fields and five
        /// levels whose dotted names mark nesting: `offsetAssemblies`, then its groups, then their
        /// subassemblies, and separately `groups` with its subassemblies. The `groups` level has no
        /// custom resolver, only the API name `Groups`. Both subassembly resolvers open each ID
        /// with `GetObject(OpenMode.ForRead)`, which needs an active transaction on the database.
        /// The `side` field is null whenever `HasSide` is false.
        /// </summary>
        private void RegisterAssemblySchema()
        {
            var schema = JsonSchemaBuilder.Create<Autodesk.Civil.DatabaseServices.Assembly>()
                .WithDescription("Civil3D assembly with groups and subassemblies")
                .WithCategory("Civil3D_Entities")
                .InheritsFrom("civil3d_entity")
                .AddField<Autodesk.Civil.DatabaseServices.Assembly>("assemblyType", "string", obj => obj.Type, "Assembly type (UndividedCrownedRoad, UndividedPlanarRoad, DividedCrownedRoad, DividedPlanarRoad, Railway, Other)")
                .AddField<Autodesk.Civil.DatabaseServices.Assembly>("location", "array[number]", obj => obj.Location)
                .AddField<Autodesk.Civil.DatabaseServices.Assembly>("codeSetStyle", "object{name?:string, handle:string}", obj => obj.CodeSetStyleId)
                .AddField<Autodesk.Civil.DatabaseServices.Assembly>("groupCount", "number", obj => obj.Groups.Count)
                .AddField<Autodesk.Civil.DatabaseServices.Assembly>("offsetAssembliesCount", "number", obj => obj.OffsetAssemblies.Count)
                .AddLevel<dynamic>("offsetAssemblies", level => level
                    .WithDescription("Offset assemblies collection")
                    .WithApiName("OffsetAssemblies")
                    .WithCustomResolver(obj => {
                        // The offset-assembly resolver receives the assembly itself and copies
                        // each `OffsetAssembly` into an array. Each array item then feeds the
                        // `name`, `offset` and `groupCount` fields.
                        var assembly = (Autodesk.Civil.DatabaseServices.Assembly)obj;
                        var offsetAssemblies = new List<object>();
                        foreach (Autodesk.Civil.DatabaseServices.OffsetAssembly offsetAssembly in assembly.OffsetAssemblies.Cast<Autodesk.Civil.DatabaseServices.OffsetAssembly>())
                        {
                            // Items are added as the live `OffsetAssembly` objects, not copies of
                            // their values, so later fields read from them directly.
                            offsetAssemblies.Add(offsetAssembly);
                        }
                        return offsetAssemblies.ToArray();
                    })
                    .AddField<Autodesk.Civil.DatabaseServices.OffsetAssembly>("name", "string", obj => obj.Name)
                    .AddField<Autodesk.Civil.DatabaseServices.OffsetAssembly>("offset", "array[number]", obj => new[] { obj.Offset.X, obj.Offset.Y }, "Offset vector from main assembly [x, y]")
                    .AddField<Autodesk.Civil.DatabaseServices.OffsetAssembly>("groupCount", "number", obj => obj.Groups.Count))
                .AddLevel<Autodesk.Civil.DatabaseServices.AssemblyGroup>("offsetAssemblies.groups", level => level
                    .WithDescription("Groups within offset assemblies")
                    .WithCustomResolver(obj => {
                        // This resolver runs on each item produced by the `offsetAssemblies`
                        // level, which is why it casts to `OffsetAssembly` rather than `Assembly`.
                        var offsetAssembly = (Autodesk.Civil.DatabaseServices.OffsetAssembly)obj;
                        var assemblyGroups = new List<object>();
                        foreach (Autodesk.Civil.DatabaseServices.AssemblyGroup assemblyGroup in offsetAssembly.Groups.Cast<Autodesk.Civil.DatabaseServices.AssemblyGroup>())
                        {
                            // Each group is kept as the `AssemblyGroup` object. The nested
                            // subassembly level later resolves its subassembly IDs from it.
                            assemblyGroups.Add(assemblyGroup);
                        }
                        return assemblyGroups.ToArray();
                    })
                    .AddField<Autodesk.Civil.DatabaseServices.AssemblyGroup>("name", "string", obj => obj.Name)
                    .AddField<Autodesk.Civil.DatabaseServices.AssemblyGroup>("subassemblyCount", "number", obj => obj.GetSubassemblyIds().Count))
                .AddLevel<Autodesk.Civil.DatabaseServices.Subassembly>("offsetAssemblies.groups.subassemblies", level => level
                    .WithDescription("Subassemblies within offset assembly groups")
                    .WithCustomResolver(obj => ((Autodesk.Civil.DatabaseServices.AssemblyGroup)obj).GetSubassemblyIds().Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).ToArray())
                    .AddField<Autodesk.Civil.DatabaseServices.Subassembly>("name", "string", obj => obj.Name)
                    .AddField<Autodesk.Civil.DatabaseServices.Subassembly>("description", "string", obj => obj.Description)
                    .AddField<Autodesk.Civil.DatabaseServices.Subassembly>("hasSide", "boolean", obj => obj.HasSide)
                    .AddField<Autodesk.Civil.DatabaseServices.Subassembly>("side", "string", obj => obj.HasSide ? obj.Side : null, "Subassembly side (Left/Right)"))
                .AddLevel<Autodesk.Civil.DatabaseServices.AssemblyGroup>("groups", level => level
                    .WithDescription("Assembly groups collection")
                    .WithApiName("Groups")
                    .AddField<Autodesk.Civil.DatabaseServices.AssemblyGroup>("name", "string", obj => obj.Name)
                    .AddField<Autodesk.Civil.DatabaseServices.AssemblyGroup>("subassemblyCount", "number", obj => obj.GetSubassemblyIds().Count))
                .AddLevel<Autodesk.Civil.DatabaseServices.Subassembly>("groups.subassemblies", level => level
                    .WithDescription("Subassemblies within assembly groups")
                    .WithCustomResolver(obj => ((Autodesk.Civil.DatabaseServices.AssemblyGroup)obj).GetSubassemblyIds().Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).ToArray())
                    .AddField<Autodesk.Civil.DatabaseServices.Subassembly>("name", "string", obj => obj.Name)
                    .AddField<Autodesk.Civil.DatabaseServices.Subassembly>("description", "string", obj => obj.Description)
                    .AddField<Autodesk.Civil.DatabaseServices.Subassembly>("hasSide", "boolean", obj => obj.HasSide)
                    .AddField<Autodesk.Civil.DatabaseServices.Subassembly>("side", "string", obj => obj.HasSide ? obj.Side : null, "Subassembly side (Left/Right)"))              
                .Build();
            // Registers the schema under `civil3d_assembly`. The provider gets the `CivilDocument`
            // for the given database and passes the object IDs in its `AssemblyCollection` to
            // `GetEntitiesOfType`. The third argument is an empty string array.
            schema.Register("civil3d_assembly",
                 db => GetEntitiesOfType<Autodesk.Civil.DatabaseServices.Assembly>(db, CivilDocument.GetCivilDocument(db).AssemblyCollection.Cast<ObjectId>()),
                Array.Empty<string>());
        }
    }
}
