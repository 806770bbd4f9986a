/*
 * Registers a queryable schema for Civil 3D subassemblies with the property bag's JSON schema
 * registry. It builds the schema from a fluent builder that inherits the shared "civil3d_entity"
 * fields and adds subassembly-specific ones. Each added field reads its value from a Subassembly
 * through a lambda. The schema is registered under "civil3d_subassembly" together with a lookup
 * that collects Subassembly entities from a database. Dependent fields are guarded by their flags,
 * so they come out null rather than as values that carry no meaning.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension
{
    /// <summary>
    /// Civil 3D specific property bag implementation for querying and managing Civil 3D entities.
    /// Provides schema registration and entity retrieval for Alignment, Profile, Surface, Pipe, Structure, and other
    /// entities.
    /// </summary>
    public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
    {
        /// <summary>
        /// Chains AddField calls on a builder created for Subassembly and calls Build before
        /// passing the result to Register. Guarded fields nest their conditions. With no parent
        /// assembly, both attachedToOffsetAssembly and offsetAssemblyName are null. With a parent
        /// that is not attached to an offset assembly, they are false and null. Only with both
        /// flags true is the offset assembly name read. The side field follows the same pattern on
        /// HasSide. Both offset vectors are reduced to a two-element [X, Y] array, while origin is
        /// handed over as the property returns it. GeometryGenerateMode is converted with ToString
        /// so it matches the declared "string" type. The points, links and shapes collections are
        /// reported only as counts, so their contents do not appear in this schema.
        /// </summary>
        private void RegisterSubassemblySchema()
        {
            // Register takes three arguments: the built schema, the key "civil3d_subassembly"
            // under which it is stored, and a lambda that maps a database to its Subassembly
            // entities through GetEntitiesOfType. The type strings given to AddField, such as
            // "object{name?:string, handle:string}", describe the output shape of each field. They
            // should stay consistent with what each lambda actually returns.
            JsonSchemaRegistrationExtensions.Register(
                JsonSchemaBuilder.Create<Subassembly>()
                    .WithDescription("Civil3D subassembly component")
                    .WithCategory("Civil3D_Entities")
                    .InheritsFrom("civil3d_entity")
                    .AddField<Subassembly>("hasSide", "boolean", obj => obj.HasSide)
                    .AddField<Subassembly>(
                        "side",
                        "string",
                        obj => obj.HasSide ? obj.Side : null,
                        "Subassembly side (Left/Right)")
                    .AddField<Subassembly>("assembly", "object{name?:string, handle:string}", obj => obj.AssemblyId)
                    .AddField<Subassembly>("hasParentAssembly", "boolean", obj => obj.HasParentAssembly)
                    .AddField<Subassembly>(
                        "subassemblyHookTo",
                        "object{name?:string, handle:string}",
                        obj => obj.SubassemblyHookTo,
                        "Subassembly this subassembly hooks to")
                    .AddField<Subassembly>(
                        "pointIndexHookTo",
                        "number",
                        obj => obj.PointIndexHookTo,
                        "Index of point this subassembly hooks to")
                    .AddField<Subassembly>(
                        "attachedToOffsetAssembly",
                        "boolean",
                        obj => obj.HasParentAssembly ? obj.AttachedToOffsetAssembly : null,
                        "Whether attached to offset assembly")
                    .AddField<Subassembly>(
                        "offsetAssemblyName",
                        "string",
                        obj => obj.HasParentAssembly && obj.AttachedToOffsetAssembly ? obj.OffsetAssemblyName : null,
                        "Name of offset assembly if attached")
                    .AddField<Subassembly>(
                        "offsetToAssembly",
                        "array[number]",
                        obj => new[] { obj.OffsetToAssembly.X, obj.OffsetToAssembly.Y },
                        "Offset vector to assembly [x, y]")
                    .AddField<Subassembly>(
                        "offsetToParentAssembly",
                        "array[number]",
                        obj => new[] { obj.OffsetToParentAssembly.X, obj.OffsetToParentAssembly.Y },
                        "Offset vector to parent assembly [x, y], if it is attached to an offset assembly")
                    .AddField<Subassembly>("origin", "array[number]", obj => obj.Origin, "Subassembly origin point")
                    .AddField<Subassembly>(
                        "isDynamic",
                        "boolean",
                        obj => obj.IsDynamic,
                        "indicate if the subassembly dynamically computes its state or hardcoded")
                    .AddField<Subassembly>(
                        "defaultLoopOffsetInLayoutMode",
                        "number",
                        obj => obj.DefaultLoopOffsetInLayoutMode)
                    .AddField<Subassembly>(
                        "defaultLoopInLayoutMode",
                        "boolean",
                        obj => obj.DefaultLoopInLayoutMode)
                    .AddField<Subassembly>(
                        "geometryGenerateMode",
                        "string",
                        obj => obj.GeometryGenerateMode.ToString(),
                        "Geometry generation mode (HardCoded, UseVBA, UseCOM, UseDotNet)")
                    .AddField<Subassembly>(
                        "projectOrAssemblyName",
                        "string",
                        obj => obj.ProjectOrAssemblyName,
                        "Project or assembly name for geometry generation")
                    .AddField<Subassembly>(
                        "macroOrClassName",
                        "string",
                        obj => obj.MacroOrClassName,
                        "Macro or class name for geometry generation")
                    .AddField<Subassembly>(
                        "status",
                        "string",
                        obj => obj.Status,
                        "Subassembly status (UpToDate, OutOfDate, FileNotFound)")
                    .AddField<Subassembly>("codeSetStyleName", "string", obj => obj.CodeSetStyleName)
                    .AddField<Subassembly>("isFromSubassemblyComposer", "boolean", obj => obj.IsFromSubassemblyComposer)
                    .AddField<Subassembly>("pointsCount", "number", obj => obj.Points.Count)
                    .AddField<Subassembly>("linksCount", "number", obj => obj.Links.Count)
                    .AddField<Subassembly>("shapesCount", "number", obj => obj.Shapes.Count)
                    .Build(),
                "civil3d_subassembly",
                db => GetEntitiesOfType<Subassembly>(db));
        }
    }
}
