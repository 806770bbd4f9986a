/*
 * Registers the property-bag JSON schema for Civil 3D alignments under the name
 * "civil3d_alignment", with "civil3d_entity" declared as its parent. Scalar fields are delegates
 * that read one Alignment property each time an alignment is serialized. Nested levels list
 * related items, either from a named Alignment collection or from a custom resolver that returns
 * the items to walk. IsRailAlignment decides which branch is filled: rail alignments get the cant
 * levels and rail info, while other alignments get the superelevation levels, and the unused side
 * is always empty. The registration also supplies a loader that takes a Database and returns its
 * alignments through the Civil document's alignment id list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Builds the whole alignment schema as one fluent chain and passes the result of Build() to
    /// JsonSchemaRegistrationExtensions.Register. The other arguments are the schema name, a loader
    /// delegate and an empty string array. Nothing runs against a drawing here: the field and
    /// resolver delegates are stored and only invoked later, when an Alignment is serialized.
    /// </summary>
    private void RegisterAlignmentSchema()
    {
        // Field type strings such as "object{name?:string, handle:string}" describe the output
        // shape, while several delegates below return a raw ObjectId or enum value. Shaping that
        // value into the declared form is left to whatever consumes the schema.
        JsonSchemaRegistrationExtensions.Register(JsonSchemaBuilder.Create<Alignment>().WithDescription("Civil3D alignment entity with geometry and stations").WithCategory("Civil3D_Entities").InheritsFrom(new string[1] { "civil3d_entity" })
            .AddField<Alignment>("length", "number", delegate(Alignment obj)
            {
                return obj.Length;
            })
            .AddField<Alignment>("startStation", "number", delegate(Alignment obj)
            {
                // StartingStation and EndingStation are read as they are, while
                // endingStationWithEquations below reports the end station with equations applied.
                // The two end values can therefore differ when station equations exist.
                return obj.StartingStation;
            })
            .AddField<Alignment>("endStation", "number", delegate(Alignment obj)
            {
                return obj.EndingStation;
            })
            .AddField<Alignment>("site", "object{name?:string, handle:string}", delegate(Alignment obj)
            {
                // Returns the SiteId ObjectId itself, not the site object, so the site is not
                // opened here.
                return obj.SiteId;
            })
            .AddField<Alignment>("type", "string", delegate(Alignment obj)
            {
                // Returns the AlignmentType enum value, not a string, even though the field is
                // declared as "string".
                return obj.AlignmentType;
            }, "Alignment type (Centerline, Offset, etc.)")
            .AddField<Alignment>("superelevationType", "string", delegate(Alignment obj)
            {
                return obj.SuperelevationType;
            })
            .AddField<Alignment>("geometryEntityCount", "number", delegate(Alignment obj)
            {
                // Computed by ExtractAlignmentSubEntityCount from the alignment rather than read
                // from a single Alignment property.
                return ExtractAlignmentSubEntityCount(obj);
            })
            .AddField<Alignment>("labelsCount", "number", delegate(Alignment obj)
            {
                // Each count field calls its id-collection getter afresh on every read and only
                // takes Count. No label, group or profile object is opened for these counts.
                return obj.GetAlignmentLabelIds().Count;
            })
            .AddField<Alignment>("labelGroupsCount", "number", delegate(Alignment obj)
            {
                return obj.GetAlignmentLabelGroupIds().Count;
            })
            .AddField<Alignment>("designSpeedsCount", "number", delegate(Alignment obj)
            {
                return obj.DesignSpeeds.Count;
            })
            .AddField<Alignment>("profilesCount", "number", delegate(Alignment obj)
            {
                return obj.GetProfileIds().Count;
            })
            .AddField<Alignment>("referencePoint", "array", delegate(Alignment obj)
            {
                // ReferencePoint is a geometry point value, declared here as "array".
                return obj.ReferencePoint;
            })
            .AddField<Alignment>("referencePointStation", "number", delegate(Alignment obj)
            {
                return obj.ReferencePointStation;
            })
            .AddField<Alignment>("stationIndexIncrement", "number", delegate(Alignment obj)
            {
                return obj.StationIndexIncrement;
            })
            .AddField<Alignment>("endingStationWithEquations", "number", delegate(Alignment obj)
            {
                return obj.EndingStationWithEquations;
            }, "Ending station value with equations applied")
            .AddField<Alignment>("isSiteless", "boolean", delegate(Alignment obj)
            {
                return obj.IsSiteless;
            })
            .AddField<Alignment>("isConnectedAlignment", "boolean", delegate(Alignment obj)
            {
                return obj.IsConnectedAlignment;
            })
            .AddField<Alignment>("isOffsetAlignment", "boolean", delegate(Alignment obj)
            {
                return obj.IsOffsetAlignment;
            })
            .AddField<Alignment>("useDesignCheckSet", "boolean", delegate(Alignment obj)
            {
                return obj.UseDesignCheckSet;
            })
            .AddField<Alignment>("useDesignSpeed", "boolean", delegate(Alignment obj)
            {
                return obj.UseDesignSpeed;
            })
            .AddField<Alignment>("useDesignCriteriaFile", "boolean", delegate(Alignment obj)
            {
                return obj.UseDesignCriteriaFile;
            })
            .AddField<Alignment>("designCheckSet", "object{name?:string, handle:string}", delegate(Alignment obj)
            {
                // Like site, returns the design check set ObjectId rather than the opened object.
                return obj.DesignCheckSetId;
            })
            .AddField<Alignment>("criteriaFileName", "string", delegate(Alignment obj)
            {
                return obj.CriteriaFileName;
            })
            .AddField<Alignment>("creationMode", "string", delegate(Alignment obj)
            {
                return obj.CreationMode;
            })
            .AddLevel<AlignmentSubEntity>("geometryentities", delegate(JsonLevelBuilder level)
            {
                // The resolver's items are treated as Dictionary<string, object> by every field
                // delegate, so ExtractAlignmentGeometryEntities must yield such dictionaries. The
                // keys type, startStation, endStation, length, startPoint and endPoint are read
                // with the indexer, so a dictionary missing any of them throws
                // KeyNotFoundException. WithConditionalFields ties radius, clockwise and
                // centerPoint to entries whose "type" is "Arc".
                level.WithDescription("Alignment geometry sub-entities (arcs, lines, spirals)").WithCustomResolver((object obj) => ExtractAlignmentGeometryEntities(obj)).AddField<object>("type", "string", (object dict) => ((Dictionary<string, object>)dict)["type"], "Arc, Line, Spiral")
                    .AddField<object>("startStation", "number", (object dict) => ((Dictionary<string, object>)dict)["startStation"])
                    .AddField<object>("endStation", "number", (object dict) => ((Dictionary<string, object>)dict)["endStation"])
                    .AddField<object>("length", "number", (object dict) => ((Dictionary<string, object>)dict)["length"])
                    .AddField<object>("startPoint", "array[number]", (object dict) => ((Dictionary<string, object>)dict)["startPoint"])
                    .AddField<object>("endPoint", "array[number]", (object dict) => ((Dictionary<string, object>)dict)["endPoint"])
                    .WithConditionalFields("type", "Arc", new string[3] { "radius", "clockwise", "centerPoint" })
                    .AddField<object>("radius", "number", delegate(object dict)
                    {
                        // Optional keys use TryGetValue so that a missing key yields null instead
                        // of throwing. For example, an entry with "type" = "Line" and no "radius"
                        // key reports radius as null.
                        object? value = null;
                        return ((Dictionary<string, object>)dict).TryGetValue("radius", out value) ? value : null;
                    }, "Arc radius (arcs only)")
                    .AddField<object>("clockwise", "boolean", delegate(object dict)
                    {
                        object? value = null;
                        return ((Dictionary<string, object>)dict).TryGetValue("clockwise", out value) ? value : null;
                    }, "Arc direction (arcs only)")
                    .AddField<object>("centerPoint", "array[number]", delegate(object dict)
                    {
                        object? value = null;
                        return ((Dictionary<string, object>)dict).TryGetValue("centerPoint", out value) ? value : null;
                    })
                    .WithConditionalFields("type", "Spiral", new string[2] { "A", "spiralType" })
                    .AddField<object>("A", "number", delegate(object dict)
                    {
                        // A and spiralType are made conditional on "type" = "Spiral" just above.
                        // As with the arc fields, an entry without these keys gives null rather
                        // than an exception.
                        object? value = null;
                        return ((Dictionary<string, object>)dict).TryGetValue("A", out value) ? value : null;
                    }, "Spiral parameter A (spirals only)")
                    .AddField<object>("spiralType", "string", delegate(object dict)
                    {
                        object? value = null;
                        return ((Dictionary<string, object>)dict).TryGetValue("spiralType", out value) ? value : null;
                    }, "Spiral definition type (spirals only)");
            })
            .AddLevel<ObjectId>("profiles", delegate(JsonLevelBuilder level)
            {
                // The resolver casts the profile id collection to ObjectId items, and the single
                // field returns each id unchanged. Profiles are listed by reference and never
                // opened here.
                level.WithDescription("Profiles associated with this alignment").WithCustomResolver((object obj) => ((Alignment)obj).GetProfileIds().Cast<ObjectId>()).AddField<ObjectId>("profile", "object{name?:string, handle:string}", (ObjectId obj) => obj);
            })
            .AddLevel<DesignSpeed>("designspeeds", delegate(JsonLevelBuilder level)
            {
                // Has no custom resolver. WithApiName names the Alignment collection DesignSpeeds
                // as the source, and each item is read as a DesignSpeed.
                level.WithDescription("Design speeds along the alignment").WithApiName("DesignSpeeds").AddField<DesignSpeed>("speed", "number", delegate(DesignSpeed obj)
                {
                    return obj.Value;
                })
                    .AddField<DesignSpeed>("station", "number", delegate(DesignSpeed obj)
                    {
                        return obj.Station;
                    })
                    .AddField<DesignSpeed>("speedNumber", "number", delegate(DesignSpeed obj)
                    {
                        return obj.SpeedNumber;
                    });
            })
            .AddLevel<LabelBase>("labels", delegate(JsonLevelBuilder level)
            {
                // Opens every label id with GetObject(OpenMode.ForRead), which in AutoCAD needs an
                // active top transaction when the resolver runs. ToArray opens all labels at once,
                // so each one is opened before any field is read. The field delegates then treat
                // every opened object as a LabelBase.
                level.WithDescription("Individual alignment labels").WithCustomResolver((object obj) => (from id in ((Alignment)obj).GetAlignmentLabelIds().Cast<ObjectId>()
                        select id.GetObject(OpenMode.ForRead)).ToArray())
                    .AddField<LabelBase>("name", "string", delegate(LabelBase obj)
                    {
                        return obj.Name;
                    })
                    .AddField<LabelBase>("labelType", "string", delegate(LabelBase obj)
                    {
                        return obj.LabelType;
                    })
                    .AddField<LabelBase>("layer", "string", delegate(LabelBase obj)
                    {
                        return obj.Layer;
                    });
            })
            .AddLevel<AlignmentLabelGroup>("labelgroups", delegate(JsonLevelBuilder level)
            {
                // Group objects are opened ForRead the same way as labels. The only field reports
                // the runtime class name from GetType().Name, so it gives the concrete label-group
                // class rather than a Civil 3D property value.
                level.WithDescription("Alignment label groups").WithCustomResolver((object obj) => (from id in ((Alignment)obj).GetAlignmentLabelGroupIds().Cast<ObjectId>()
                        select id.GetObject(OpenMode.ForRead)).ToArray())
                    .AddField<AlignmentLabelGroup>("type", "string", (AlignmentLabelGroup obj) => obj.GetType().Name);
            })
            .AddLevel<SuperelevationCurve>("superelevationcurves", delegate(JsonLevelBuilder level)
            {
                // Rail alignments get an empty array here, because their superelevation data is
                // exposed by the cant levels instead. The alignment is passed with "as Alignment",
                // so IsRailAlignment receives null when the object is not an Alignment.
                level.WithDescription("Superelevation curves along the alignment").WithCustomResolver(delegate(object obj)
                {
                    if (IsRailAlignment(obj as Alignment))
                    {
                        return new object[0];
                    }
                    // For non-rail alignments, returns the SuperelevationCurves collection
                    // directly. The fields cast each item to SECurve to read its name, stations
                    // and critical-station count.
                    return (obj as Alignment).SuperelevationCurves;
                }).AddField<SuperelevationCurve>("name", "string", (SuperelevationCurve obj) => ((SECurve)obj).Name)
                    .AddField<SuperelevationCurve>("startStation", "number", (SuperelevationCurve obj) => ((SECurve)obj).StartStation)
                    .AddField<SuperelevationCurve>("endStation", "number", (SuperelevationCurve obj) => ((SECurve)obj).EndStation)
                    .AddField<SuperelevationCurve>("criticalStationsCount", "number", (SuperelevationCurve obj) => ((SECurve)obj).CriticalStations.Count);
            })
            .AddLevel<SuperelevationCriticalStation>("superelevationcriticalstations", delegate(JsonLevelBuilder level)
            {
                // Uses the same rail check as the curve level, so the superelevation curves and
                // their critical stations are filled or empty together. For non-rail alignments
                // the items come from SuperelevationCriticalStations.
                level.WithDescription("Superelevation critical stations/regions").WithCustomResolver(delegate(object obj)
                {
                    if (IsRailAlignment(obj as Alignment))
                    {
                        return new object[0];
                    }
                    return (obj as Alignment).SuperelevationCriticalStations;
                }).AddField<SuperelevationCriticalStation>("curveName", "string", (SuperelevationCriticalStation obj) => obj.SuperelevationCurveName)
                    .AddField<SuperelevationCriticalStation>("station", "number", (SuperelevationCriticalStation obj) => obj.Station)
                    .AddField<SuperelevationCriticalStation>("stationType", "string", (SuperelevationCriticalStation obj) => obj.StationType)
                    .AddField<SuperelevationCriticalStation>("transitionRegionType", "string", (SuperelevationCriticalStation obj) => obj.TransitionRegionType, "specifying whether the critical station is bound to the begining of the curve (In) or the end of the curve (Out)")
                    .AddField<SuperelevationCriticalStation>("transitionDescription", "string", (SuperelevationCriticalStation obj) => obj.TransitionDescription);
            })
            .AddLevel<CANTCurve>("cantcurves", delegate(JsonLevelBuilder level)
            {
                // This is the inverse of the superelevation check: only rail alignments return
                // CANTCurves, and every other alignment yields an empty array. Curve fields are
                // read through SECurve, as the superelevation curves are.
                level.WithDescription("CANT curves along the alignment (rail superelevation)").WithCustomResolver(delegate(object obj)
                {
                    if (!IsRailAlignment(obj as Alignment))
                    {
                        return new object[0];
                    }
                    return (obj as Alignment).CANTCurves;
                }).AddField<CANTCurve>("name", "string", (CANTCurve obj) => ((SECurve)obj).Name)
                    .AddField<CANTCurve>("startStation", "number", (CANTCurve obj) => ((SECurve)obj).StartStation)
                    .AddField<CANTCurve>("endStation", "number", (CANTCurve obj) => ((SECurve)obj).EndStation)
                    .AddField<CANTCurve>("criticalStationsCount", "number", (CANTCurve obj) => ((SECurve)obj).CriticalStations.Count);
            })
            .AddLevel<CANTCriticalStation>("cantcriticalstations", delegate(JsonLevelBuilder level)
            {
                // Filled only for rail alignments, from the CANTCriticalStaitons collection.
                // curveRadius and cantRatio replace an infinite double with 0.0, since
                // System.Text.Json by default throws on infinity when writing a number. For
                // example, a critical station whose CurveRadius is PositiveInfinity is reported as
                // 0 instead of failing the whole serialization.
                level.WithDescription("CANT critical stations/regions (rail superelevation)").WithCustomResolver(delegate(object obj)
                {
                    if (!IsRailAlignment(obj as Alignment))
                    {
                        return new object[0];
                    }
                    return (obj as Alignment).CANTCriticalStaitons;
                }).AddField<CANTCriticalStation>("curveName", "string", (CANTCriticalStation obj) => obj.CANTCurveName)
                    .AddField<CANTCriticalStation>("station", "number", (CANTCriticalStation obj) => obj.Station)
                    .AddField<CANTCriticalStation>("stationType", "string", (CANTCriticalStation obj) => obj.StationType)
                    .AddField<CANTCriticalStation>("transitionRegionType", "string", (CANTCriticalStation obj) => obj.TransitionRegionType, "specifying whether the critical station is bound to the begining of the curve (In) or the end of the curve (Out)")
                    .AddField<CANTCriticalStation>("transitionDescription", "string", (CANTCriticalStation obj) => obj.TransitionDescription)
                    .AddField<CANTCriticalStation>("appliedCANT", "number", (CANTCriticalStation obj) => obj.AppliedCANT, "Applied CANT slope at this critical station")
                    .AddField<CANTCriticalStation>("leftRailElevationDifference", "number", (CANTCriticalStation obj) => obj.LeftRailElevationDifference, "Elevation difference for the left rail")
                    .AddField<CANTCriticalStation>("rightRailElevationDifference", "number", (CANTCriticalStation obj) => obj.RightRailElevationDifference, "Elevation difference for the right rail")
                    .AddField<CANTCriticalStation>("equilibriumCant", "number", (CANTCriticalStation obj) => obj.EquilibriumCant, "Equilibrium cant at this critical station")
                    .AddField<CANTCriticalStation>("cantDeficiency", "number", (CANTCriticalStation obj) => obj.CantDeficiency, "Cant deficiency at this critical station")
                    .AddField<CANTCriticalStation>("cantGradient", "number", (CANTCriticalStation obj) => obj.CantGradient, "Cant gradient at this critical station")
                    .AddField<CANTCriticalStation>("cantDeficiencyGradient", "number", (CANTCriticalStation obj) => obj.CantDeficiencyGradient, "Cant deficiency gradient at this critical station")
                    .AddField<CANTCriticalStation>("equilibriumCantGradient", "number", (CANTCriticalStation obj) => obj.EquilibriumCantGradient, "Equilibrium cant gradient at this critical station")
                    .AddField<CANTCriticalStation>("verticalSpeed", "number", (CANTCriticalStation obj) => obj.VerticalSpeed, "Vertical speed (km/h or mph) at this critical station")
                    .AddField<CANTCriticalStation>("cantDeficiencyVerticalSpeed", "number", (CANTCriticalStation obj) => obj.CantDeficiencyVerticalSpeed, "Cant deficiency vertical speed (km/h or mph) at this critical station")
                    .AddField<CANTCriticalStation>("curveRadius", "number", (CANTCriticalStation obj) => double.IsInfinity(obj.CurveRadius) ? 0.0 : obj.CurveRadius, "Curve radius at this critical station")
                    .AddField<CANTCriticalStation>("designSpeed", "number", (CANTCriticalStation obj) => obj.DesignSpeed, "Design speed at this critical station")
                    .AddField<CANTCriticalStation>("lateralAcceleration", "number", (CANTCriticalStation obj) => obj.LateralAcceleration, "Lateral acceleration at this critical station")
                    .AddField<CANTCriticalStation>("equilibriumCantVerticalSpeed", "number", (CANTCriticalStation obj) => obj.EquilibriumCantVerticalSpeed, "Equilibrium cant vertical speed (km/h or mph) at this critical station")
                    .AddField<CANTCriticalStation>("cantRatio", "number", (CANTCriticalStation obj) => double.IsInfinity(obj.CantRatio) ? 0.0 : obj.CantRatio, "Ratio of cant deficiency to applied cant at this critical station")
                    .AddField<CANTCriticalStation>("cantJerk", "number", (CANTCriticalStation obj) => obj.CantJerk, "Cant jerk value measured for this and the previous cant critical station");
            })
            .AddLevel<StationEquation>("stationequations", delegate(JsonLevelBuilder level)
            {
                // Like designspeeds, this level reads the StationEquations collection by API name.
                // Each equation exposes its back and ahead stations, the raw back station and the
                // equation type.
                level.WithDescription("Station equations along the alignment").WithApiName("StationEquations").AddField<StationEquation>("stationBack", "number", (StationEquation obj) => obj.StationBack)
                    .AddField<StationEquation>("stationAhead", "number", (StationEquation obj) => obj.StationAhead)
                    .AddField<StationEquation>("rawStationBack", "number", (StationEquation obj) => obj.RawStationBack)
                    .AddField<StationEquation>("equationType", "string", (StationEquation obj) => obj.EquationType);
            })
            .AddLevel<OffsetAlignmentInfo>("offsetalignmentinfo", delegate(JsonLevelBuilder level)
            {
                // Returns an empty array for alignments that are not offset alignments. The
                // OffsetAlignmentInfo property is therefore read only when IsOffsetAlignment is
                // true.
                level.WithDescription("Offset alignment information (only present for offset alignments)").WithCustomResolver(delegate(object obj)
                {
                    if (!((Alignment)obj).IsOffsetAlignment)
                    {
                        return Array.Empty<OffsetAlignmentInfo>();
                    }
                    // Wraps the single info object in a one-element array, because a level
                    // resolves to a sequence. An offset alignment thus shows exactly one
                    // offsetalignmentinfo entry and any other alignment shows none.
                    OffsetAlignmentInfo[] array = new OffsetAlignmentInfo[1];
                    array[0] = ((Alignment)obj).OffsetAlignmentInfo;
                    return array;
                }).AddField<OffsetAlignmentInfo>("parentAlignment", "object{name?:string, handle:string}", (OffsetAlignmentInfo obj) => obj.ParentAlignmentId)
                    .AddField<OffsetAlignmentInfo>("nominalOffset", "number", (OffsetAlignmentInfo obj) => obj.NominalOffset)
                    .AddField<OffsetAlignmentInfo>("lockToStartStation", "boolean", (OffsetAlignmentInfo obj) => obj.LockToStartStation)
                    .AddField<OffsetAlignmentInfo>("lockToEndStation", "boolean", (OffsetAlignmentInfo obj) => obj.LockToEndStation)
                    .AddField<OffsetAlignmentInfo>("lockMode", "string", (OffsetAlignmentInfo obj) => obj.LockMode)
                    .AddField<OffsetAlignmentInfo>("updateMode", "string", (OffsetAlignmentInfo obj) => obj.UpdateMode)
                    .AddField<OffsetAlignmentInfo>("side", "string", (OffsetAlignmentInfo obj) => obj.Side)
                    .AddField<OffsetAlignmentInfo>("regionsCount", "number", (OffsetAlignmentInfo obj) => obj.Regions.Count)
                    .AddField<OffsetAlignmentInfo>("transitionsCount", "number", (OffsetAlignmentInfo obj) => obj.Transitions.Count);
            })
            .AddLevel<RailAlignmentInfo>("railalignmentinfo", delegate(JsonLevelBuilder level)
            {
                // Uses the same zero-or-one pattern as the offset info, gated by IsRailAlignment
                // instead. Its one field has no explicit type argument, so the item type is taken
                // from the RailAlignmentInfo lambda parameter.
                level.WithDescription("Rail alignment information (only present for rail alignments)").WithCustomResolver(delegate(object obj)
                {
                    if (!IsRailAlignment(obj as Alignment))
                    {
                        return Array.Empty<RailAlignmentInfo>();
                    }
                    RailAlignmentInfo[] array = new RailAlignmentInfo[1];
                    array[0] = (obj as Alignment).RailAlignmentInfo;
                    return array;
                }).AddField("trackWidth", "number", (RailAlignmentInfo obj) => obj.TrackWidth, "Track width (gauge) for the rail alignment");
            })
            .AddLevel<ConnectedAlignmentInfo>("connectedalignmentinfo", delegate(JsonLevelBuilder level)
            {
                // Uses the zero-or-one pattern gated by IsConnectedAlignment, the same flag the
                // isConnectedAlignment field reports. ConnectedAlignmentInfo is therefore read
                // only for connected alignments.
                level.WithDescription("Connected alignment information (only present for connected alignments)").WithCustomResolver(delegate(object obj)
                {
                    if (!((Alignment)obj).IsConnectedAlignment)
                    {
                        return Array.Empty<ConnectedAlignmentInfo>();
                    }
                    // Holds the single connected-alignment info object. The parent alignment
                    // fields return ObjectIds, like the other reference fields in this schema.
                    ConnectedAlignmentInfo[] array = new ConnectedAlignmentInfo[1];
                    array[0] = (obj as Alignment).ConnectedAlignmentInfo;
                    return array;
                }).AddField<ConnectedAlignmentInfo>("incomingParentAlignment", "object{name?:string, handle:string}", (ConnectedAlignmentInfo obj) => obj.IncomingParentAlignmentId)
                    .AddField<ConnectedAlignmentInfo>("outgoingParentAlignment", "object{name?:string, handle:string}", (ConnectedAlignmentInfo obj) => obj.OutgoingParentAlignmentId)
                    .AddField<ConnectedAlignmentInfo>("updateMode", "string", (ConnectedAlignmentInfo obj) => obj.UpdateMode)
                    .AddField<ConnectedAlignmentInfo>("curveGroupType", "string", (ConnectedAlignmentInfo obj) => obj.CurveGroupType, "Curve group type (Arc, SCS, SSCS, SCSS, SSCSS, CCC)")
                    .AddField<ConnectedAlignmentInfo>("offsetIn", "number", (ConnectedAlignmentInfo obj) => obj.OffsetIn)
                    .AddField<ConnectedAlignmentInfo>("offsetOut", "number", (ConnectedAlignmentInfo obj) => obj.OffsetOut)
                    .AddField<ConnectedAlignmentInfo>("connectionOverlapLengthIn", "number", (ConnectedAlignmentInfo obj) => obj.ConnectionOverlapLengthIn)
                    .AddField<ConnectedAlignmentInfo>("connectionOverlapLengthOut", "number", (ConnectedAlignmentInfo obj) => obj.ConnectionOverlapLengthOut)
                    .AddField<ConnectedAlignmentInfo>("greaterThan180", "boolean", (ConnectedAlignmentInfo obj) => obj.GreaterThan180);
            })
            .Build(), "civil3d_alignment", (Database db) => GetEntitiesOfType<Alignment>(db, CivilDocument.GetCivilDocument(db).GetAlignmentIds().Cast<ObjectId>()), Array.Empty<string>());
    }
}
