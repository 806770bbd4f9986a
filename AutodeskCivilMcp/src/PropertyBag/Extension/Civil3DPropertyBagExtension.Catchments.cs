/*
 * Describes Civil 3D catchments and catchment groups to the property-bag schema system and
 * registers both, so that a drawing database can be queried for them. One method chains builder
 * calls. Top-level fields read properties straight off the Catchment. Each named sub-level has a
 * custom resolver that turns one catchment into zero or more child rows, and the level's field
 * getters then read those rows. Most resolvers build a Dictionary<string, object> row through a
 * Build* helper, so the helper's keys and the getters' keys must match exactly.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Builds and registers two schemas in sequence: the catchment schema under
    /// "civil3d_catchment", then the group schema under "civil3d_catchmentgroup". Nothing is
    /// returned; the schemas are reachable only through the registry. If building or registering
    /// the first schema throws, the group schema is never registered.
    /// </summary>
    private void RegisterCatchmentSchema()
    {
        // Top-level getters read Catchment properties directly, with no SafeGet wrapper like the
        // one the flowpath level uses. The id-valued fields return the raw ObjectId, and the type
        // string "object{name?:string, handle:string}" is the shape promised to consumers.
        // RunoffMethod.ToString() yields the enum member name rather than its number.
        var catchmentSchema = JsonSchemaBuilder.Create<Catchment>()
            .WithDescription("Civil3D catchment entity with drainage area, flow path, and runoff data")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")
            .AddField<Catchment>("area2d", "number", obj => obj.Area2d)
            .AddField<Catchment>("perimeter2d", "number", obj => obj.Perimeter2d)
            .AddField<Catchment>("exclusionary", "boolean", obj => obj.Exclusionary)
            .AddField<Catchment>("containingGroup", "object{name?:string, handle:string}", obj => obj.ContainingGroupId)
            .AddField<Catchment>("dischargePoint", "array[number]", obj => obj.DischargePoint)
            .AddField<Catchment>("hydrologicallyMostDistantPoint", "array[number]", obj => obj.HydrologicallyMostDistantPoint)
            .AddField<Catchment>("flowPathLength", "number", obj => obj.FlowPathLength)
            .AddField<Catchment>("runoffMethod", "string", obj => obj.RunoffMethod.ToString())
            .AddLevel<object>("references", level =>
            {
                // Like the other dictionary-backed levels, this resolver yields exactly one row
                // for a Catchment and none for any other object. Each getter casts the row to
                // Dictionary<string, object> and indexes it. If BuildReferencesRow omits a key,
                // reading that field throws KeyNotFoundException instead of returning null.
                level.WithDescription("Reference relationships for surface and discharge targets; referenceDischargeObject can be null when no receiving object is assigned, or point to a Pipe Network Structure or StormWater Control object (for example Pond or Underground Storage)")
                    .WithCustomResolver(obj => obj is Catchment catchment ? new object[] { BuildReferencesRow(catchment) } : Array.Empty<object>())
                    .AddField<object>("containingGroup", "object{name?:string, handle:string}", dict => ((Dictionary<string, object>)dict)["containingGroup"])
                    .AddField<object>("referenceSurface", "object{name?:string, handle:string}", dict => ((Dictionary<string, object>)dict)["referenceSurface"])
                    .AddField<object>("referenceDischargeObject", "object{name?:string, handle:string}", dict => ((Dictionary<string, object>)dict)["referenceDischargeObject"])
                    .AddField<object>("referencePipeNetwork", "object{name?:string, handle:string}", dict => ((Dictionary<string, object>)dict)["referencePipeNetwork"]);
            })
            .AddLevel<object>("labels", level =>
            {
                // The two label fields promise arrays of id objects, so BuildLabelsRow must store
                // collections under both keys, even when a catchment has no labels.
                level.WithDescription("Available catchment/flow-segment labels")
                    .WithCustomResolver(obj => obj is Catchment catchment
                        ? new object[] { BuildLabelsRow(catchment) }
                        : Array.Empty<object>())
                    .AddField<object>("catchmentLabels", "array[object{name?:string, handle:string}]", dict => ((Dictionary<string, object>)dict)["catchmentLabels"])
                    .AddField<object>("flowSegmentLabels", "array[object{name?:string, handle:string}]", dict => ((Dictionary<string, object>)dict)["flowSegmentLabels"]);
            })
            .AddLevel<object>("geometry", level =>
            {
                // Geometry lives in its own level rather than as top-level fields, so boundary
                // vertex arrays are built only when this level is requested.
                level.WithDescription("Catchment geometry details including boundary polylines")
                    .WithCustomResolver(obj => obj is Catchment catchment
                        ? new object[] { BuildCatchmentGeometry(catchment) }
                        : Array.Empty<object>())
                    .AddField<object>("boundaryPolyline2d", "array", dict => ((Dictionary<string, object>)dict)["boundaryPolyline2d"])
                    .AddField<object>("boundaryPolyline3d", "array", dict => ((Dictionary<string, object>)dict)["boundaryPolyline3d"]);
            })
            .AddLevel<object>("toc", level =>
            {
                // This row carries the time-of-concentration summary from BuildTocRow. Per-segment
                // detail comes from the separate "flowpath" and "flowpath.segments" levels.
                level.WithDescription("Time of concentration details and TR-55 travel-time breakdown")
                    .WithCustomResolver(obj => obj is Catchment catchment
                        ? new object[] { BuildTocRow(catchment) }
                        : Array.Empty<object>())
                    .AddField<object>("timeOfConcentration", "number", dict => ((Dictionary<string, object>)dict)["timeOfConcentration"])
                    .AddField<object>("timeOfConcentrationCalculationMethod", "string", dict => ((Dictionary<string, object>)dict)["timeOfConcentrationCalculationMethod"])
                    .AddField<object>("sheetFlowSegments", "number", dict => ((Dictionary<string, object>)dict)["sheetFlowSegments"])
                    .AddField<object>("sheetFlowTravelTime", "number", dict => ((Dictionary<string, object>)dict)["sheetFlowTravelTime"])
                    .AddField<object>("shallowFlowSegments", "number", dict => ((Dictionary<string, object>)dict)["shallowFlowSegments"])
                    .AddField<object>("shallowFlowTravelTime", "number", dict => ((Dictionary<string, object>)dict)["shallowFlowTravelTime"])
                    .AddField<object>("channelFlowSegments", "number", dict => ((Dictionary<string, object>)dict)["channelFlowSegments"])
                    .AddField<object>("channelFlowTravelTime", "number", dict => ((Dictionary<string, object>)dict)["channelFlowTravelTime"]);
            })
            .AddLevel<FlowPath>("flowpath", level =>
            {
                // Unlike the dictionary levels, the rows here are the FlowPath objects themselves,
                // so the getters below read FlowPath members directly.
                level.WithDescription("Flow path details for this catchment")
                    .WithCustomResolver(obj => 
                    {
                        if (obj is not Catchment catchment)
                        {
                            return Array.Empty<object>();
                        }

                        // User-defined Tc has no calculated flow segments; emit no children.
                        var tcMethod = SafeGet(() => catchment.TimeOfConcentrationCalculationMethod.ToString())?.ToString();
                        // SafeGet's result is stringified with ?. so it may be null. A null
                        // tcMethod fails both comparisons and falls through to the FlowPath
                        // lookup. Both spellings are checked case-insensitively, so a value of
                        // either "userdefined" or "CalculationMethodUserDefined" stops here with
                        // no rows.
                        if (string.Equals(tcMethod, "CalculationMethodUserDefined", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(tcMethod, "UserDefined", StringComparison.OrdinalIgnoreCase))
                        {
                            return Array.Empty<object>();
                        }

                        // The 'as' cast turns both a null result and a non-FlowPath value into
                        // null, and either case yields an empty row set.
                        var flowPath = SafeGet(() => catchment.FlowPath) as FlowPath;
                        // At most one row is produced, because a catchment has at most one flow
                        // path here.
                        return flowPath == null ? Array.Empty<object>() : new[] { flowPath };
                    })
                    .AddField<FlowPath>("flowSegmentCount", "number", obj => obj.FlowSegmentCount)
                    .AddField<FlowPath>("flowPathCoordinates", "array", obj => SafeGetFlowPathCoordinates(obj));
            })
            .AddLevel<object>("flowpath.segments", level =>
            {
                // Every getter reads a segment value by its property-name string through
                // GetPathValue. A renamed member therefore shows up as a missing value, not as a
                // compile error. Segment rows are whatever ExtractFlowSegments returns for the
                // parent object.
                level.WithDescription("Flow path segment data")
                    .WithCustomResolver(obj => ExtractFlowSegments(obj))
                    .AddField<object>("index", "number", segment => GetPathValue(segment, "Index"))
                    .AddField<object>("length", "number", segment => GetPathValue(segment, "Length"))
                    .AddField<object>("slope", "number", segment => GetPathValue(segment, "Slope"))
                    .AddField<object>("travelTime", "number", segment =>
                    {
                        // Travel time is reported only when the segment does not say it was left
                        // uncalculated.
                        var calculated = GetPathValue(segment, "IsTravelTimeCalculated");
                        // Only an actual boolean false suppresses the value. If
                        // IsTravelTimeCalculated is missing or not a bool, the test fails and
                        // TravelTime is still returned. Example: false gives null, true gives
                        // TravelTime, null gives TravelTime.
                        if (calculated is bool isCalculated && !isCalculated)
                        {
                            return null;
                        }

                        // This branch is reached for true, for a missing flag, or for a non-bool
                        // flag.
                        return GetPathValue(segment, "TravelTime");
                    })
                    .AddField<object>("isTravelTimeCalculated", "boolean", segment => GetPathValue(segment, "IsTravelTimeCalculated"))
                    .AddField<object>("segmentClass", "string", segment => segment?.GetType().Name)
                    .AddField<object>("flowType", "string", segment => GetPathValue(segment, "FlowType")?.ToString())
                    .AddField<object>("rainfall2yr24hr", "number", segment => GetPathValue(segment, "Rainfall2yr24hr"))
                    .AddField<object>("surfaceType", "string", segment => GetPathValue(segment, "SurfaceType")?.ToString())
                    .AddField<object>("manningRoughness", "number", segment => GetPathValue(segment, "ManningRoughness"))
                    .AddField<object>("crossSectionArea", "number", segment => GetPathValue(segment, "CrossSectionArea"))
                    .AddField<object>("wettedPerimeter", "number", segment => GetPathValue(segment, "WettedPerimeter"))
                    .AddField<object>("velocity", "number", segment => GetPathValue(segment, "Velocity"))
                    .AddField<object>("runoffCoefficient", "number", segment => GetPathValue(segment, "RunoffCoefficient"));
            })
            .AddLevel<object>("runoff.common", level =>
            {
                // runoffMethod is repeated in every runoff level so that each row identifies its
                // method without a join to the top-level field.
                level.WithDescription("Common runoff metadata available for all runoff methods")
                    .WithCustomResolver(obj => obj is Catchment catchment
                        ? new object[] { BuildRunoffCommonRow(catchment) }
                        : Array.Empty<object>())
                    .AddField<object>("runoffMethod", "string", dict => ((Dictionary<string, object>)dict)["runoffMethod"])
                    .AddField<object>("runoffCoefficient", "number", dict => ((Dictionary<string, object>)dict)["runoffCoefficient"])
                    .AddField<object>("infiltrationMethod", "string", dict => ((Dictionary<string, object>)dict)["infiltrationMethod"]);
            })
            .AddLevel<object>("runoff.scs", level =>
            {
                // Unlike the single-row levels, this resolver passes through whatever row
                // collection BuildRunoffScsRows returns. The number of rows, including zero, is
                // decided in that helper.
                level.WithDescription("SCS/SBUH runoff parameters")
                    .WithCustomResolver(obj => obj is Catchment catchment
                        ? BuildRunoffScsRows(catchment)
                        : Array.Empty<object>())
                    .AddField<object>("runoffMethod", "string", dict => ((Dictionary<string, object>)dict)["runoffMethod"])
                    .AddField<object>("compositeCurveNumber", "number", dict => ((Dictionary<string, object>)dict)["compositeCurveNumber"])
                    .AddField<object>("shapeType", "string", dict => ((Dictionary<string, object>)dict)["shapeType"])
                    .AddField<object>("shapeFactor", "number", dict => ((Dictionary<string, object>)dict)["shapeFactor"])
                    .AddField<object>("initialAbstractionType", "string", dict => ((Dictionary<string, object>)dict)["initialAbstractionType"])
                    .AddField<object>("initialAbstractionDepth", "number", dict => ((Dictionary<string, object>)dict)["initialAbstractionDepth"])
                    .AddField<object>("initialAbstractionFraction", "number", dict => ((Dictionary<string, object>)dict)["initialAbstractionFraction"]);
            })
            .AddLevel<object>("runoff.swmm", level =>
            {
                // The row builder must supply all of these keys, from Horton and Green-Ampt
                // infiltration terms to curve-number terms. Any absent key makes its getter throw,
                // so every key has to exist even when the active infiltration method does not use
                // it.
                level.WithDescription("SWMM runoff and infiltration parameters")
                    .WithCustomResolver(obj => obj is Catchment catchment
                        ? BuildRunoffSwmmRows(catchment)
                        : Array.Empty<object>())
                    .AddField<object>("runoffMethod", "string", dict => ((Dictionary<string, object>)dict)["runoffMethod"])
                    .AddField<object>("infiltrationMethod", "string", dict => ((Dictionary<string, object>)dict)["infiltrationMethod"])
                    .AddField<object>("imperviousArea", "number", dict => ((Dictionary<string, object>)dict)["imperviousArea"])
                    .AddField<object>("averageSlope", "number", dict => ((Dictionary<string, object>)dict)["averageSlope"])
                    .AddField<object>("equivalentWidth", "number", dict => ((Dictionary<string, object>)dict)["equivalentWidth"])
                    .AddField<object>("internalRouting", "string", dict => ((Dictionary<string, object>)dict)["internalRouting"])
                    .AddField<object>("routingPercentage", "number", dict => ((Dictionary<string, object>)dict)["routingPercentage"])
                    .AddField<object>("imperviousDepressionStorageDepth", "number", dict => ((Dictionary<string, object>)dict)["imperviousDepressionStorageDepth"])
                    .AddField<object>("imperviousManningsN", "number", dict => ((Dictionary<string, object>)dict)["imperviousManningsN"])
                    .AddField<object>("imperviousNoDepression", "number", dict => ((Dictionary<string, object>)dict)["imperviousNoDepression"])
                    .AddField<object>("perviousDepressionStorageDepth", "number", dict => ((Dictionary<string, object>)dict)["perviousDepressionStorageDepth"])
                    .AddField<object>("perviousManningsN", "number", dict => ((Dictionary<string, object>)dict)["perviousManningsN"])
                    .AddField<object>("maxInfiltrationRate", "number", dict => ((Dictionary<string, object>)dict)["maxInfiltrationRate"])
                    .AddField<object>("minInfiltrationRate", "number", dict => ((Dictionary<string, object>)dict)["minInfiltrationRate"])
                    .AddField<object>("decayConstant", "number", dict => ((Dictionary<string, object>)dict)["decayConstant"])
                    .AddField<object>("hortonDryingTime", "number", dict => ((Dictionary<string, object>)dict)["hortonDryingTime"])
                    .AddField<object>("maxInfiltrationVolume", "number", dict => ((Dictionary<string, object>)dict)["maxInfiltrationVolume"])
                    .AddField<object>("suctionHead", "number", dict => ((Dictionary<string, object>)dict)["suctionHead"])
                    .AddField<object>("conductivity", "number", dict => ((Dictionary<string, object>)dict)["conductivity"])
                    .AddField<object>("initialDeficit", "number", dict => ((Dictionary<string, object>)dict)["initialDeficit"])
                    .AddField<object>("compositeCurveNumber", "number", dict => ((Dictionary<string, object>)dict)["compositeCurveNumber"])
                    .AddField<object>("curveNumberDryingTime", "number", dict => ((Dictionary<string, object>)dict)["curveNumberDryingTime"]);
            })
            .AddLevel<object>("runoff.rational", level =>
            {
                // The row count again comes from BuildRunoffRationalRows. This level exposes only
                // the recession multiplier and the duration of peak.
                level.WithDescription("Rational/Modified Rational parameters")
                    .WithCustomResolver(obj => obj is Catchment catchment
                        ? BuildRunoffRationalRows(catchment)
                        : Array.Empty<object>())
                    .AddField<object>("runoffMethod", "string", dict => ((Dictionary<string, object>)dict)["runoffMethod"])
                    .AddField<object>("recessionMultiplier", "number", dict => ((Dictionary<string, object>)dict)["recessionMultiplier"])
                    .AddField<object>("durationOfPeak", "number", dict => ((Dictionary<string, object>)dict)["durationOfPeak"]);
            })
            .Build();

        // The enumerator resolves catchment ids through GetAllCatchmentIds and hands them to
        // GetEntitiesOfType<Catchment>. InheritsFrom above refers to "civil3d_entity" by its key
        // string, so that key must match the base schema's registration.
        JsonSchemaRegistrationExtensions.Register(catchmentSchema, "civil3d_catchment", db => GetEntitiesOfType<Catchment>(db, GetAllCatchmentIds(db)), Array.Empty<string>());

        // Name and description are read through TryGetStringProperty by property name. The count
        // call is wrapped in a lambda so that SafeGetObjectIdCollectionCount runs
        // GetAllCatchmentIds itself, rather than the call running before the helper.
        var catchmentGroupSchema = JsonSchemaBuilder.Create<CatchmentGroup>()
            .WithDescription("Civil3D catchment group containing catchment entities")
            .WithCategory("Civil3D_Objects")
            .InheritsFrom("object")
            .AddField<CatchmentGroup>("name", "string", obj => TryGetStringProperty(obj, "Name"))
            .AddField<CatchmentGroup>("description", "string", obj => TryGetStringProperty(obj, "Description"))
            .AddField<CatchmentGroup>("site", "object{name?:string, handle:string}", obj => TryGetCatchmentGroupSiteId(obj))
            .AddField<CatchmentGroup>("catchmentsCount", "number", obj => SafeGetObjectIdCollectionCount(() => obj.GetAllCatchmentIds()))
            .AddLevel<Catchment>("catchments", level =>
            {
                // The getters are typed Catchment, so ExtractCatchmentsFromGroup must yield
                // Catchment instances for this level's fields to apply.
                level.WithDescription("Catchments inside this group")
                    .WithCustomResolver(obj => ExtractCatchmentsFromGroup(obj))
                    .AddField<Catchment>("id", "object{name?:string, handle:string}", obj => obj.ObjectId)
                    .AddField<Catchment>("name", "string", obj => obj.Name)
                    .AddField<Catchment>("description", "string", obj => obj.Description);
            })
            .Build();

        // The Select is lazy, so each id is opened ForRead only while the registry enumerates it.
        // An AutoCAD transaction must therefore be active at that time, because ObjectId.GetObject
        // needs one. OfType<CatchmentGroup> silently drops any id whose object is not a
        // CatchmentGroup.
        JsonSchemaRegistrationExtensions.Register(
            catchmentGroupSchema,
            "civil3d_catchmentgroup",
            db => GetAllCatchmentGroupIds(db)
                .Select(id => id.GetObject(OpenMode.ForRead))
                .OfType<CatchmentGroup>(),
            Array.Empty<string>());
    }
}
