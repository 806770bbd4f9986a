/*
 * Describes Civil 3D corridors to the property-bag schema registry as the "civil3d_corridor" type,
 * which builds on "civil3d_entity". A single fluent JsonSchemaBuilder chain declares
 * corridor-level fields, each a lambda over a live Corridor. It then adds nested levels whose
 * dotted paths mirror the object tree: baselines and their regions, and under each region the
 * subassembly targets and offset baselines. Slope patterns and surfaces hang directly off the
 * corridor. Most levels name the API collection to walk, but the subassembly-target level supplies
 * its own resolver. Registration also passes a per-database enumerator that takes the corridor
 * ObjectIds from the Civil document's CorridorCollection.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Frozen;
using System.Linq;
using System.Reflection;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Build() turns the finished chain into the schema object that Register receives, so every
    /// AddField and AddLevel must come before Build in the chain. The field lambdas are handed to
    /// the builder as delegates and nothing in this method calls them, so an exception from a Civil
    /// 3D getter can only appear later, when an object is actually read. That is why the surface
    /// code-list fields below guard themselves. The code arrays differ by level. Corridor-level
    /// point, link and shape codes are ordered with a case-insensitive ordinal compare, so "ETW"
    /// and "etw" sort next to each other. Surface-level code arrays keep whatever order the API
    /// returns.
    /// </summary>
    private void RegisterCorridorSchema()
    {
        // Build corridor schema with multi-level structure: Corridor → Baselines → BaselineRegions
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<Corridor>()
            .WithDescription("Civil3D corridor entity with baselines and regions")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")
            .AddField<Corridor>("baselineCount", "number", obj => obj.Baselines.Count)
            .AddField<Corridor>("slopePatternsCount", "number", obj => obj.SlopePatterns.Count)
            .AddField<Corridor>("surfacesCount", "number", obj => obj.CorridorSurfaces.Count)
            .AddField<Corridor>("codeSetStyle", "object{name?:string, handle:string}", obj => obj.CodeSetStyleId)
            .AddField<Corridor>("rebuildAutomatic", "boolean", obj => obj.RebuildAutomatic)
            .AddField<Corridor>("isOutOfDate", "boolean", obj => obj.IsOutOfDate, "True if corridor needs to be rebuilt.")
            .AddField<Corridor>("regionLockMode", "string", obj => obj.RegionLockMode, "Corridor's region lock mode (Geometry or Station)")
            .AddField<Corridor>("pointCodes", "array[string]", obj => obj.GetPointCodes().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray())
            .AddField<Corridor>("linkCodes", "array[string]", obj => obj.GetLinkCodes().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray())
            .AddField<Corridor>("shapeCodes", "array[string]", obj => obj.GetShapeCodes().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray())

            // Baselines level - returns native Baseline objects
            .AddLevel<Baseline>("baselines", level => level
                .WithDescription("Corridor baselines collection - returns native Baseline objects")
                .WithApiName("Baselines")
                .AddField<Baseline>("name", "string", obj => obj.Name)
                .AddField<Baseline>("baselineGuid", "string", obj => obj.BaselineGuid)
                .AddField<Baseline>("baselineType", "string", obj => obj.BaselineType, "Type of baseline (MainBaseline, OffsetBaseline, HardcodedOffsetBaseline)")
                .AddField<Baseline>("isFeatureLineBased", "boolean", obj => obj.IsFeatureLineBased())
                .AddField<Baseline>("alignment", "object{name?:string, handle:string}", obj => obj.AlignmentId)
                .AddField<Baseline>("profile", "object{name?:string, handle:string}", obj => obj.ProfileId)
                .AddField<Baseline>("featureLine", "object{name?:string, handle:string}", obj => obj.FeatureLineId)
                .AddField<Baseline>("startStation", "number", obj => obj.StartStation)
                .AddField<Baseline>("endStation", "number", obj => obj.EndStation)
                .AddField<Baseline>("sortedStations", "array[number]", obj => Utils.ConvertStationsToArray(obj.SortedStations()))
                .AddField<Baseline>("needsProcessing", "boolean", obj => obj.NeedsProcessing)
                .AddField<Baseline>("baselineRegionsCount", "number", obj => obj.BaselineRegions.Count)
                .AddField<Baseline>("targetsCount", "number", obj => obj.GetTargets().Count))

            // BaselineRegions level - returns native BaselineRegion objects
            .AddLevel<BaselineRegion>("baselines.regions", regionLevel => regionLevel
                .WithDescription("Baseline regions collection - operates on individual Baseline objects")
                .WithApiName("BaselineRegions")
                .AddField<BaselineRegion>("name", "string", obj => obj.Name)
                .AddField<BaselineRegion>("regionGuid", "string", obj => obj.RegionGUID)
                .AddField<BaselineRegion>("assembly", "object{name?:string, handle:string}", obj => obj.AssemblyId)
                .AddField<BaselineRegion>("startStation", "number", obj => obj.StartStation)
                .AddField<BaselineRegion>("endStation", "number", obj => obj.EndStation)
                .AddField<BaselineRegion>("sortedStations", "array[number]", obj => Utils.ConvertStationsToArray(obj.SortedStations()))
                .AddField<BaselineRegion>("additionalStations", "array[number]", obj => Utils.ConvertStationsToArray(obj.AdditionalStations()))
                .AddField<BaselineRegion>("needsProcessing", "boolean", obj => obj.NeedsProcessing)
                .AddField<BaselineRegion>("offsetBaselinesCount", "number", obj => obj.OffsetBaselines.Count)
                .AddField<BaselineRegion>("appliedAssembliesCount", "number", obj => obj.AppliedAssemblies.Count)
                .AddField<BaselineRegion>("targetsCount", "number", obj => obj.GetTargets().Count)

                // BaselineRegion AppliedAssemblySetting properties (mapped to individual attributes)
                .AddField<BaselineRegion>("frequencyAlongTangents", "number", obj => obj.AppliedAssemblySetting.FrequencyAlongTangents,
                    "AppliedAssemblySetting: Assembly insertion frequency along tangents")
                .AddField<BaselineRegion>("frequencyAlongCurves", "number", obj => obj.AppliedAssemblySetting.FrequencyAlongCurves,
                    "AppliedAssemblySetting: Assembly insertion frequency along curves")
                .AddField<BaselineRegion>("frequencyAlongSpirals", "number", obj => obj.AppliedAssemblySetting.FrequencyAlongSpirals,
                    "AppliedAssemblySetting: Assembly insertion frequency along spirals")
                .AddField<BaselineRegion>("frequencyAlongProfileCurves", "number", obj => obj.AppliedAssemblySetting.FrequencyAlongProfileCurves,
                    "AppliedAssemblySetting: Assembly insertion frequency along profile curves")
                .AddField<BaselineRegion>("frequencyAlongTargetCurves", "number", obj => obj.AppliedAssemblySetting.FrequencyAlongTargetCurves,
                    "AppliedAssemblySetting: Assembly insertion frequency along offset target curves")
                .AddField<BaselineRegion>("modAlongCurves", "number", obj => obj.AppliedAssemblySetting.MODAlongCurves,
                    "AppliedAssemblySetting: Alignment curve MOD value for assembly insertion")
                .AddField<BaselineRegion>("modAlongTargetCurves", "number", obj => obj.AppliedAssemblySetting.MODAlongTargetCurves,
                    "AppliedAssemblySetting: Offset target curve MOD value for assembly insertion")
                .AddField<BaselineRegion>("corridorAlongCurvesOption", "string", obj => obj.AppliedAssemblySetting.CorridorAlongCurvesOption,
                    "AppliedAssemblySetting: Assembly insertion option along alignment curve")
                .AddField<BaselineRegion>("targetCurveOption", "string", obj => obj.AppliedAssemblySetting.TargetCurveOption,
                    "AppliedAssemblySetting: Assembly insertion option along offset target curve")
                .AddField<BaselineRegion>("appliedAtHorizontalGeometryPoints", "boolean", obj => obj.AppliedAssemblySetting.AppliedAtHorizontalGeometryPoints,
                    "AppliedAssemblySetting: Whether assembly is inserted at horizontal geometry points")
                .AddField<BaselineRegion>("appliedAtSuperelevationCriticalPoints", "boolean", obj => obj.AppliedAssemblySetting.AppliedAtSuperelevationCriticalPoints,
                    "AppliedAssemblySetting: Whether assembly is inserted at superelevation critical points")
                .AddField<BaselineRegion>("appliedAtProfileGeometryPoints", "boolean", obj => obj.AppliedAssemblySetting.AppliedAtProfileGeometryPoints,
                    "AppliedAssemblySetting: Whether assembly is inserted at profile geometry points")
                .AddField<BaselineRegion>("appliedAtProfileHighLowPoints", "boolean", obj => obj.AppliedAssemblySetting.AppliedAtProfileHighLowPoints,
                    "AppliedAssemblySetting: Whether assembly is inserted at profile high and low points")
                .AddField<BaselineRegion>("appliedAtOffsetTargetGeometryPoints", "boolean", obj => obj.AppliedAssemblySetting.AppliedAtOffsetTargetGeometryPoints,
                    "AppliedAssemblySetting: Whether assembly is inserted at offset target geometry points")
                .AddField<BaselineRegion>("appliedAdjacentToOffsetTargetStartEnd", "boolean", obj => obj.AppliedAssemblySetting.AppliedAdjacentToOffsetTargetStartEnd,
                    "AppliedAssemblySetting: Whether assembly is inserted adjacent to offset target start/end")
                .AddField<BaselineRegion>("additionalAppliedAssembliesCount", "number", obj => obj.AppliedAssemblySetting.AdditionalAppliedAssemblies?.Count ?? 0,
                    "AppliedAssemblySetting: Number of additional applied assemblies"))

            // Nested collection: SubassemblyTargetInfo
            .AddLevel<SubassemblyTargetInfo>("baselines.regions.subassemblytargetinfos", siLevel => siLevel
                .WithDescription("Subassembly target information collection for baseline regions")
                .WithCustomResolver(obj =>
                {
                    // The resolver receives the object for the parent level. Anything other than a
                    // BaselineRegion yields an empty sequence instead of throwing, and the pattern
                    // match also rejects null.
                    if (obj is not BaselineRegion region)
                    {
                        // Array.Empty returns a shared cached instance, so returning it for every
                        // non-region object allocates nothing.
                        return Array.Empty<SubassemblyTargetInfo>();
                    }
                    // Any exception raised by the GetTargets call is caught here and turned into
                    // an empty sequence, so that call never makes the resolver throw.
                    try
                    {
                        // Only the GetTargets call itself runs inside the try. Cast defers the
                        // per-element conversion until the caller enumerates the returned
                        // sequence, which happens after this block has exited.
                        return region.GetTargets().Cast<SubassemblyTargetInfo>();
                    }
                    catch
                    {
                        // The catch has no filter and discards the exception. A region whose
                        // targets cannot be read therefore looks the same to readers as a region
                        // that has no targets at all.
                        return Array.Empty<SubassemblyTargetInfo>();
                    }
                })
                .AddField<SubassemblyTargetInfo>("assemblyGroupName", "string", obj => obj.AssemblyGroupName)
                .AddField<SubassemblyTargetInfo>("subassemblyName", "string", obj => obj.SubassemblyName)
                .AddField<SubassemblyTargetInfo>("logicalName", "string", obj => obj.LogicalName)
                .AddField<SubassemblyTargetInfo>("displayName", "string", obj => obj.DisplayName)
                .AddField<SubassemblyTargetInfo>("targetType", "string", obj => obj.TargetType, "Target type (Surface, Alignment, Profile, Offset, Elevation, OffsetPipe, ElevationPipe)")
                .AddField<SubassemblyTargetInfo>("targetToOption", "string", obj => obj.TargetToOption, "Option of how to target (Closest, Flattest, Steepest)")
                .AddField<SubassemblyTargetInfo>("useSameSideTarget", "boolean", obj => obj.UseSameSideTarget)
                .AddField<SubassemblyTargetInfo>("targetIdsCount", "number", obj => obj.TargetIds.Count)
                .AddField<SubassemblyTargetInfo>("targetIds", "array", obj => Utils.ConvertObjectIdCollectionToArray(obj.TargetIds), "Array of target object IDs (ObjectIdCollection converted to array)"))

            // Nested collection: OffsetBaseline
            .AddLevel<OffsetBaseline>("baselines.regions.offsetbaselines", olLevel => olLevel
                .WithDescription("Offset baseline collection for baseline regions")
                .WithApiName("OffsetBaselines")
                .AddField<OffsetBaseline>("name", "string", obj => obj.Name)
                .AddField<OffsetBaseline>("offsetGuid", "string", obj => obj.OffsetGUID)
                .AddField<OffsetBaseline>("baselineType", "string", obj => obj.BaselineType, "Type of baseline (should be OffsetBaseline)")
                .AddField<OffsetBaseline>("isFeatureLineBased", "boolean", obj => obj.IsFeatureLineBased())
                .AddField<OffsetBaseline>("alignment", "object{name?:string, handle:string}", obj => obj.AlignmentId)
                .AddField<OffsetBaseline>("profile", "object{name?:string, handle:string}", obj => obj.ProfileId)
                .AddField<OffsetBaseline>("featureLine", "object{name?:string, handle:string}", obj => obj.FeatureLineId)
                .AddField<OffsetBaseline>("featureLineIdVertical", "object{name?:string, handle:string}", obj => obj.FeatureLineIdVertical,
                    "Feature line associated with vertical baseline (offset baselines only)")
                .AddField<OffsetBaseline>("startStation", "number", obj => obj.StartStation)
                .AddField<OffsetBaseline>("endStation", "number", obj => obj.EndStation)
                .AddField<OffsetBaseline>("sortedStations", "array[number]", obj => Utils.ConvertStationsToArray(obj.SortedStations())))


            // Corridor slope patterns - operates directly on Corridor objects
            .AddLevel<CorridorSlopePattern>("slopepatterns", level => level
                .WithDescription("Corridor slope patterns - returns native SlopePattern objects")
                .WithApiName("SlopePatterns")
                .AddField<CorridorSlopePattern>("style", "object{name?:string, handle:string}", obj => obj.StyleId)
                .AddField<CorridorSlopePattern>("baseline", "object{name?:string, handle:string}", obj => obj.BaselineId,
                    "Baseline ObjectId (alignment id for alignment-based baselines, temp hidden alignment id for feature line-based baselines)")
                .AddField<CorridorSlopePattern>("baselineGuid", "string", obj => obj.BaselineGuid)
                .AddField<CorridorSlopePattern>("startStation", "number", obj => obj.StartStation)
                .AddField<CorridorSlopePattern>("endStation", "number", obj => obj.EndStation)
                .AddField<CorridorSlopePattern>("featureLine1CodeName", "string", obj => obj.FeatureLine1CodeName)
                .AddField<CorridorSlopePattern>("featureLine1Style", "object{name?:string, handle:string}", obj => obj.FeatureLine1Style)
                .AddField<CorridorSlopePattern>("featureLine2CodeName", "string", obj => obj.FeatureLine2CodeName)
                .AddField<CorridorSlopePattern>("featureLine2Style", "object{name?:string, handle:string}", obj => obj.FeatureLine2Style))


            // Corridor surfaces - operates directly on Corridor objects using native CorridorSurface properties
            .AddLevel<CorridorSurface>("surfaces", level => level
                .WithDescription("Corridor surfaces collection - returns native CorridorSurface objects")
                .WithApiName("CorridorSurfaces")
                .AddField<CorridorSurface>("name", "string", obj => obj.Name)
                .AddField<CorridorSurface>("description", "string", obj => obj.Description)
                .AddField<CorridorSurface>("surface", "object{name?:string, handle:string}", obj => obj.SurfaceId)
                .AddField<CorridorSurface>("isBuild", "boolean", obj => obj.IsBuild)
                .AddField<CorridorSurface>("surfaceStyle", "object{name?:string, handle:string}", obj => obj.SurfaceStyleId)
                .AddField<CorridorSurface>("renderMaterial", "object{name?:string, handle:string}", obj => obj.RenderMaterialId)
                .AddField<CorridorSurface>("overhangCorrection", "string", obj => obj.OverhangCorrection, "Overhang correction type (None, TopLinks, BottomLinks)")
                .AddField<CorridorSurface>("pointCodes", "array[string]", obj =>
                {
                    // The same guard pattern is repeated for point, link and feature-line codes. A
                    // null result or any exception produces an empty string array, so each of
                    // these fields always returns a string[] matching its declared array[string]
                    // type.
                    try
                    {
                        // PointCodes() is called again every time this lambda runs, so the field
                        // reflects the surface's state at read time.
                        var codes = obj.PointCodes();
                        // The spread collection expression enumerates codes immediately, so a
                        // failing element cast happens inside the try and is caught. The
                        // Array.Empty<string>() branch of the conditional gives the expression the
                        // type string[], which the collection expression then targets. For
                        // example, a surface whose PointCodes returns "Top" then "Datum" yields
                        // ["Top","Datum"] in that same order, with no sorting, unlike the
                        // corridor-level pointCodes field.
                        return codes == null ? Array.Empty<string>() : [.. codes.Cast<string>()];
                    }
                    catch
                    {
                        // Reached on any exception, whether it comes from PointCodes itself or
                        // from converting one of its elements to string.
                        return Array.Empty<string>();
                    }
                })
                .AddField<CorridorSurface>("linkCodes", "array[string]", obj =>
                {
                    // Link codes follow the point-code guard exactly. The three surface code
                    // blocks differ only in the method they call, so a change to the null or
                    // exception handling in one should be mirrored in the other two to keep the
                    // fields consistent.
                    try
                    {
                        // LinkCodes() is called again on every read of this field; nothing is
                        // cached between reads.
                        var codes = obj.LinkCodes();
                        // Null becomes an empty array. Otherwise the codes are copied eagerly into
                        // a new string[], so the whole enumeration and every cast run under the
                        // try.
                        return codes == null ? Array.Empty<string>() : [.. codes.Cast<string>()];
                    }
                    catch
                    {
                        // Any failure reports no link codes instead of letting the exception
                        // propagate to whatever is reading the surface.
                        return Array.Empty<string>();
                    }
                })
                .AddField<CorridorSurface>("featureLineCodes", "array[string]", obj =>
                {
                    // Feature-line codes use the same pattern. The corridor level exposes
                    // shapeCodes through GetShapeCodes, a different call, and surfaces have no
                    // shape-code field here.
                    try
                    {
                        // FeatureLineCodes() supplies the list and, like the other two, is called
                        // again on every read.
                        var codes = obj.FeatureLineCodes();
                        // As with point and link codes, null maps to an empty array, and the
                        // spread materializes the codes inside the try in API order.
                        return codes == null ? Array.Empty<string>() : [.. codes.Cast<string>()];
                    }
                    catch
                    {
                        // Returns empty on failure, matching the other two surface code fields, so
                        // a reader never has to handle null for any of the three.
                        return Array.Empty<string>();
                    }
                })
                .AddField<CorridorSurface>("boundariesCount", "number", obj => obj.Boundaries.Count)
                .AddField<CorridorSurface>("masksCount", "number", obj => obj.Masks.Count)
            )
            .Build()
        , "civil3d_corridor", db => GetEntitiesOfType<Corridor>(db, CivilDocument.GetCivilDocument(db).CorridorCollection.Cast<ObjectId>()), []);
    }
}
