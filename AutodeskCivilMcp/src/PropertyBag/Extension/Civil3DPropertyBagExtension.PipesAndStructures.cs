/*
 * Registers three property-bag schemas for Civil 3D pipe network parts with the JsonSchemaBuilder
 * fluent chain. These are a base "civil3d_part" schema and "civil3d_pipe" and "civil3d_structure"
 * schemas that inherit its fields. Each AddField pairs a field name and a declared type string
 * with a lambda that reads a value from the entity. Build then produces the schema, and Register
 * binds it to a name and to a function that returns the matching entities of a Database. Catalog
 * values sit under a nested "partData" level, whose custom resolver supplies the object that the
 * level's field lambdas read. The base part schema is registered first, before the two schemas
 * that name it in InheritsFrom.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
    /// <summary>
    /// Takes no arguments and returns nothing; its only effect is the three Build().Register calls.
    /// Every field selector and entity collector is passed as a lambda. No entity property is read
    /// by the lambda bodies themselves until they are invoked. Several of them call instance
    /// members of this class, such as the ExtractPipe and ExtractPartData helpers, so they capture
    /// this instance.
    /// </summary>
    private void RegisterPipeSchema()
    {
        // Base schema shared by pipes and structures, layered on "civil3d_entity". The network,
        // refAlignment and refSurface selectors return raw ObjectId values, while the declared
        // type string describes an object with a handle and an optional name. The partType
        // description lists Pipe and four structure kinds. Those four strings are the same keys
        // the structure partData level uses in its WithConditionalFields calls, so renaming one
        // means changing both places.
        JsonSchemaBuilder.Create<Part>()
            .WithDescription("Civil3D network part base class")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_entity")
            .AddField<Part>("network", "object{name?:string, handle:string}", obj => obj.NetworkId)
            .AddField<Part>("partType", "string", obj => obj.PartType, "Type of network part that determines available properties in partData level - Pipe: Pipe; Structure: StructJunction, StructInletOutlet, StructGeneral, StructNull")
            .AddField<Part>("partSizeName", "string", obj => obj.PartSizeName, "Part size name from catalog that describes the partData content")
            .AddField<Part>("partDescription", "string", obj => obj.PartDescription, "Human-readable description of this part from catalog that describes the partData content")
            .AddField<Part>("partFamilyName", "string", obj => obj.PartFamilyName, "Family/category name from catalog that groups similar parts and relates to partData properties")
            .AddField<Part>("refAlignment", "object{name?:string, handle:string}", obj => obj.RefAlignmentId)
            .AddField<Part>("refSurface", "object{name?:string, handle:string}", obj => obj.RefSurfaceId)
            .AddField<Part>("knownFlow", "number", obj => obj.KnownFlow, "Known flow value used by Analyze Gravity Network command")
            .AddField<Part>("connectedPartCount", "number", obj => obj.ConnectedPartCount)
            .Build()
            .Register("civil3d_part", db =>
            {
                // Ids from every network are gathered into one flat list. For each network, its
                // pipes are added before its structures. With no pipe networks in the drawing, the
                // list stays empty and is still handed to the base helper.
                var partIds = new List<ObjectId>();
                // The Civil document is looked up from the db argument given to the collector, not
                // from the active document, so the collector works for whichever Database it is
                // called with. The explicit ObjectId loop variable casts each element of the
                // returned id collection.
                foreach (ObjectId networkId in CivilDocument.GetCivilDocument(db).GetPipeNetworkIds())
                {
                    // ObjectId.GetObject opens through the database's top transaction, so a
                    // transaction has to be open when this collector runs. The "as Network" cast
                    // yields null instead of throwing when the id is not a Network.
                    var network = networkId.GetObject(OpenMode.ForRead) as Network;
                    // Skipping null results means an id that did not open as a Network adds
                    // nothing to the list and raises no exception.
                    if (network != null)
                    {
                        // Only the ids reported by the network's GetPipeIds are added here. Each
                        // one is appended as is, with no check for duplicates.
                        foreach (ObjectId pipeId in network.GetPipeIds())
                        {
                            // Pipe ids go in before structure ids of the same network, so the
                            // order of the list follows the network order, then pipes, then
                            // structures.
                            partIds.Add(pipeId);
                        }
                        // Structures of the same network are appended after its pipes, by the same
                        // unfiltered loop used for the pipe ids.
                        foreach (ObjectId structureId in network.GetStructureIds())
                        {
                            // A structure id is added even if it was already added from another
                            // network; the list is never deduplicated.
                            partIds.Add(structureId);
                        }
                    }
                }
                // The explicit base call reaches the AutoCADPropertyBagExtension implementation
                // even if this class declares its own member of that name. The Part type argument
                // matches the schema type created above.
                return base.GetEntitiesOfType<Part>(db, partIds);
            });

        // The pipe schema inherits every civil3d_part field and adds geometry, elevations, cover,
        // hydraulics and alignment data. Its partData level resolver returns the pipe's
        // PartDataRecord, which each catalog field reads through "as PartDataRecord".
        JsonSchemaBuilder.Create<Pipe>()
            .WithDescription("Civil3D pipe entity within a pipe network")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_part")
            .AddField<Pipe>("startStructure", "object{name?:string, handle:string}", obj => obj.StartStructureId)
            .AddField<Pipe>("endStructure", "object{name?:string, handle:string}", obj => obj.EndStructureId)
            .AddField<Pipe>("startCenterlinePoint", "array[number]", obj => obj.StartPoint, "3D point at the start of the pipe centerline (the geometric center axis running through the pipe)")
            .AddField<Pipe>("endCenterlinePoint", "array[number]", obj => obj.EndPoint, "3D point at the end of the pipe centerline (the geometric center axis running through the pipe)")
            .AddField<Pipe>("bearing", "number", obj => obj.Bearing, "Horizontal bearing angle in radians, measured counterclockwise from the positive X-axis (East) in plan view. For straight pipes, this is the pipe's direction; for curved pipes, this is the chord bearing (direction from start point to end point).")
            .AddField<Pipe>("length2D", "number", obj => obj.Length2D)
            .AddField<Pipe>("length3D", "number", obj => obj.Length3D)
            .AddField<Pipe>("length2DCenterToCenter", "number", obj => obj.Length2DCenterToCenter)
            .AddField<Pipe>("length3DCenterToCenter", "number", obj => obj.Length3DCenterToCenter)
            .AddField<Pipe>("length2DToInsideEdge", "number", obj => obj.Length2DToInsideEdge)
            .AddField<Pipe>("length3DToInsideEdge", "number", obj => obj.Length3DToInsideEdge)
            .AddField<Pipe>("slope", "number", obj =>
            {
                // A pipe whose plan length is fuzzily zero is vertical, and a slope measured as
                // rise over a zero horizontal run has no meaning. For example, a pipe with start
                // and end at the same X and Y but elevations 10 and 8 has Length2D near 0, so the
                // field is null instead of whatever Slope reports.
                if (Utils.FuzzyZero(obj.Length2D))
                {
                    // Returning null instead of 0 lets a consumer tell an undefined slope apart
                    // from a truly flat pipe, which would report 0.
                    return null;
                }
                // Only the magnitude is reported; the sign is carried by slopeDirection. For
                // example, Slope -0.02 gives 0.02, and Slope 0.015 gives 0.015.
                return Math.Abs(obj.Slope);
            }, "Absolute value of pipe slope. Returns null for vertical pipes where plan length is zero.")
            .AddField<Pipe>("slopeDirection", "string", obj =>
            {
                // This is the same FuzzyZero guard as in the slope field. Both fields therefore
                // become null together for a vertical pipe, and never one null while the other
                // holds a value.
                if (Utils.FuzzyZero(obj.Length2D))
                {
                    // Null here mirrors the slope field, so a vertical pipe reports neither a
                    // magnitude nor a direction.
                    return null;
                }
                // The direction follows only the sign of Slope as the pipe reports it. Slope 0.01
                // maps to "downward" and -0.01 maps to "upward". A slope of exactly 0 falls into
                // "downward" because the test is >= 0.
                return obj.Slope >= 0 ? "downward" : "upward";
            }, "Direction of pipe slope relative to flow direction: 'downward' (elevation decreases or equal) or 'upward' (elevation increases). Returns null for vertical pipes. Note: The slope calculation is adjusted based on flowDirection - if flowDirection is EndToStart, the calculation is reversed.")
            .AddField<Pipe>("startInvertElevation", "number", obj => ExtractPipeStartInvertElevation(obj))
            .AddField<Pipe>("endInvertElevation", "number", obj => ExtractPipeEndInvertElevation(obj))
            .AddField<Pipe>("startCrownElevation", "number", obj => ExtractPipeStartCrownElevation(obj))
            .AddField<Pipe>("endCrownElevation", "number", obj => ExtractPipeEndCrownElevation(obj))
            .AddField<Pipe>("slopeHoldStart", "number", obj => ExtractPipeSlopeHoldStart(obj))
            .AddField<Pipe>("slopeHoldEnd", "number", obj => ExtractPipeSlopeHoldEnd(obj))
            .AddField<Pipe>("coverOfStartPoint", "number", obj => obj.CoverOfStartPoint)
            .AddField<Pipe>("coverOfEndpoint", "number", obj => obj.CoverOfEndpoint)
            .AddField<Pipe>("minimumCover", "number", obj => obj.MinimumCover)
            .AddField<Pipe>("maximumCover", "number", obj => obj.MaximumCover)
            .AddField<Pipe>("radius", "number", obj => obj.Radius)
            .AddField<Pipe>("crossSectionalShape", "string", obj => obj.CrossSectionalShape, "Pipe's cross sectional shape, such as circular, egg-shaped, elliptical, or rectangular")
            .AddField<Pipe>("subEntityType", "string", obj => obj.SubEntityType, "Pipe subentity type (Straight, Curved, Segmented, Flex)")
            .AddField<Pipe>("flowDirection", "string", obj => obj.FlowDirection, "Current flow direction (Bidirectional, StartToEnd, EndToStart)")
            .AddField<Pipe>("flowDirectionMethod", "string", obj => obj.FlowDirectionMethod, "Method used to determine flow direction (Bidirectional, StartToEnd, EndToStart, BySlope)")
            .AddField<Pipe>("flowRate", "number", obj => obj.FlowRate)
            .AddField<Pipe>("manningCoefficient", "number", obj => obj.ManningCoefficient)
            .AddField<Pipe>("hasManningCoefficient", "boolean", obj => obj.HasManningCoefficient)
            .AddField<Pipe>("hydraulicGradeLineUp", "number", obj => obj.HydraulicGradeLineUp, "Elevation of the hydraulic grade line for pipe networks flowing in an upstream direction (calculated by Analyze Gravity Network command)")
            .AddField<Pipe>("hydraulicGradeLineDown", "number", obj => obj.HydraulicGradeLineDown, "Elevation of the hydraulic grade line for pipe networks flowing in a downstream direction (calculated by Analyze Gravity Network command)")
            .AddField<Pipe>("energyGradeLineUp", "number", obj => obj.EnergyGradeLineUp, "Elevation of the energy grade line for pipe networks flowing in an upstream direction (calculated by Analyze Gravity Network command)")
            .AddField<Pipe>("energyGradeLineDown", "number", obj => obj.EnergyGradeLineDown, "Elevation of the energy grade line for pipe networks flowing in a downstream direction (calculated by Analyze Gravity Network command)")
            .AddField<Pipe>("junctionLoss", "number", obj => obj.JunctionLoss)
            .AddField<Pipe>("entryLoss", "number", obj => obj.EntryLoss)
            .AddField<Pipe>("exitLoss", "number", obj => obj.ExitLoss)
            .AddField<Pipe>("averageLoss", "number", obj => obj.AverageLoss)
            .AddField<Pipe>("startStation", "number", obj => obj.StartStation, "Station value at the start point of the pipe along the reference alignment (distance along the alignment)")
            .AddField<Pipe>("endStation", "number", obj => obj.EndStation, "Station value at the end point of the pipe along the reference alignment (distance along the alignment)")
            .AddField<Pipe>("startOffset", "number", obj => obj.StartOffset, "Lateral offset distance from the reference alignment to the start point of the pipe (positive = right, negative = left)")
            .AddField<Pipe>("endOffset", "number", obj => obj.EndOffset, "Lateral offset distance from the reference alignment to the end point of the pipe (positive = right, negative = left)")
            .AddField<Pipe>("returnPeriod", "number", obj => obj.ReturnPeriod)
            .AddField<Pipe>("holdOnResizeType", "string", obj => obj.HoldOnResizeType, "Pipe behavior when automatically resized (Invert, Crown, Centerline)")
            .AddLevel<object>("partData", level => level
                .WithDescription("Complete catalog data properties for this pipe. The part type, size name, description, and family (see entity-level properties above) determine which catalog properties are available and populated in this level.")
                .WithCustomResolver(obj => ((Pipe)obj).PartData)
                .AddField<object>("material", "string", obj => ExtractPartDataStringValueFromPartData(obj as PartDataRecord, PartContextType.MATERIAL))
                .AddField<object>("wallThickness", "number", obj => ExtractPartDataValueFromPartData(obj as PartDataRecord, PartContextType.WALL_THICKNESS))
                .AddField<object>("floorThickness", "number", obj => ExtractPartDataValueFromPartData(obj as PartDataRecord, PartContextType.FLOOR_THICKNESS))
                .AddField<object>("connectionType", "string", obj => ExtractPartDataStringValueFromPartData(obj as PartDataRecord, PartContextType.CONNECTION_TYPE))
                .AddField<object>("sweptShape", "string", obj => ExtractPartDataStringValueFromPartData(obj as PartDataRecord, PartContextType.SWEPT_SHAPE))
                .AddField<object>("pipeInnerDiameter", "number", obj => ExtractPartDataValueFromPartData(obj as PartDataRecord, PartContextType.PIPE_INNER_DIAMETER))
                .AddField<object>("pipeInnerHeight", "number", obj => ExtractPartDataValueFromPartData(obj as PartDataRecord, PartContextType.PIPE_INNER_HEIGHT))
                .AddField<object>("pipeInnerWidth", "number", obj => ExtractPartDataValueFromPartData(obj as PartDataRecord, PartContextType.PIPE_INNER_WIDTH))
                .AddField<object>("minCurveRadius", "number", obj => ExtractPartDataValueFromPartData(obj as PartDataRecord, PartContextType.MIN_CURVE_RADIUS))
                .AddField<object>("flowAnalysisManning", "number", obj => ExtractPartDataValueFromPartData(obj as PartDataRecord, PartContextType.FLOW_ANALYSIS_MANNING))
                .AddField<object>("flowAnalysisHazenWilliams", "number", obj => ExtractPartDataValueFromPartData(obj as PartDataRecord, PartContextType.FLOW_ANALYSIS_HAZEN_WILLIAMS))
                .AddField<object>("flowAnalysisDarcyWeisbach", "number", obj => ExtractPartDataValueFromPartData(obj as PartDataRecord, PartContextType.FLOW_ANALYSIS_DARCY_WEISBACH))
            )
            .Build()
            .Register("civil3d_pipe", GetPipes);

        // The structure schema differs from the pipe schema in its partData level. Here the
        // resolver wraps the part type string and the PartData in an anonymous object. The field
        // lambdas read partData through dynamic because the level is typed object and anonymous
        // types are internal, which works inside this assembly. Each WithConditionalFields call
        // keys a list of field names on the partType value; StructNull, for example, names six
        // fields. These lists use the AddField names, so adding or renaming a catalog field means
        // updating every list that should contain it. The connectedPressurePipes field uses ?. so
        // a null id collection gives null rather than an exception.
        JsonSchemaBuilder.Create<Structure>()
            .WithDescription("Civil3D structure entity (manholes, inlets, etc.)")
            .WithCategory("Civil3D_Entities")
            .InheritsFrom("civil3d_part")
            .AddField<Structure>("connectedPipes", "array[object{name?:string, handle:string}]", obj => ExtractConnectedPipes(obj))
            .AddField<Structure>("connectedPressurePipes", "array[object{name?:string, handle:string}]", obj => obj.GetConnectedPressurePipeIds()?.Cast<ObjectId>().ToArray())
            .AddField<Structure>("location", "array[number]", obj => obj.Location)
            .AddField<Structure>("rotation", "number", obj => obj.Rotation)
            .AddField<Structure>("station", "number", obj => obj.Station)
            .AddField<Structure>("offset", "number", obj => obj.Offset)
            .AddField<Structure>("sumpElevation", "number", obj => obj.SumpElevation)
            .AddField<Structure>("sumpDepth", "number", obj => obj.SumpDepth)
            .AddField<Structure>("surfaceElevationAtInsertionPoint", "number", obj => obj.SurfaceElevationAtInsertionPoint)
            .AddField<Structure>("surfaceAdjustmentValue", "number", obj => obj.SurfaceAdjustmentValue)
            .AddField<Structure>("automaticRimSurfaceAdjustment", "boolean", obj => obj.AutomaticRimSurfaceAdjustment)
            .AddField<Structure>("structureType", "string", obj => obj.StructureType, "Structure type (GrateInlet, CurbInlet, CombinationInlet, Outfall, Manhole, etc.)")
            .AddField<Structure>("controlSumpBy", "string", obj => obj.ControlSumpBy, "How sump should be adjusted (ByDepth, ByElevation)")
            .AddField<Structure>("pipeLowestBottomDepth", "number", obj => obj.PipeLowestBottomDepth)
            .AddField<Structure>("pipeUpperTopDepth", "number", obj => obj.PipeUpperTopDepth)
            .AddField<Structure>("hydraulicGradeLine", "number", obj => obj.HydraulicGradeLine, "Elevation of the hydraulic grade line for pipe networks that contain this data (calculated by Analyze Gravity Network command)")
            .AddField<Structure>("energyGradeLine", "number", obj => obj.EnergyGradeLine, "Elevation of the energy grade line for pipe networks that contain this data (calculated by Analyze Gravity Network command)")
            .AddField<Structure>("knownCapacity", "number", obj => obj.KnownCapacity)
            .AddField<Structure>("catchmentsArea", "number", obj => obj.CatchmentsArea)
            .AddField<Structure>("catchmentsTimeOfConcentration", "number", obj => obj.CatchmentsTimeOfConcentration)
            .AddField<Structure>("catchmentsRunoffCoefficient", "number", obj => obj.CatchmentsRunoffCoefficient)
            .AddLevel<object>("partData", level => level
                .WithDescription("Complete catalog data properties for this structure. The part type, size name, description, and family (see entity-level properties above) determine which catalog properties are available and populated in this level.")
                .WithCustomResolver(obj => new { partType = ((Structure)obj).PartType.ToString(), partData = ((Structure)obj).PartData })
                .WithConditionalFields("partType", "StructJunction",
                    "material", "wallThickness", "floorThickness", "connectionType", "boundingShape",
                    "height", "diameter", "length", "width",
                    "rimToSumpHeight", "barrelHeight", "riserHeight",
                    "innerDiameter", "innerLength", "innerWidth", "frameHeight", "frameDiameter", "frameLength", "frameWidth",
                    "frame", "grate", "cover",
                    "verticalPipeClearance", "horizontalPipeClearance", "barrelPipeClearance", "coneHeight", "slabThickness"
                )
                .WithConditionalFields("partType", "StructInletOutlet",
                    "material", "wallThickness", "connectionType", "boundingShape",
                    "height", "diameter", "length", "width",
                    "verticalPipeClearance", "horizontalPipeClearance",
                    "headwallBaseWidth", "headwallBaseThickness", "headwallTopWidth", "headwallTopThickness",
                    "wingBackHeight", "wingFrontHeight", "wingLength", "wingThickness",
                    "apronBackThickness", "apronFrontThickness", "apronLength", "apronWidth"
                )
                .WithConditionalFields("partType", "StructNull",
                    "material", "boundingShape", "height", "diameter", "length", "width"
                )
                .WithConditionalFields("partType", "StructGeneral",
                    "material", "wallThickness", "floorThickness", "connectionType", "boundingShape",
                    "height", "diameter", "length", "width",
                    "innerDiameter", "innerLength", "innerWidth", "verticalPipeClearance"
                )
                .AddField<object>("material", "string", obj => ExtractPartDataStringValueFromPartData(((dynamic)obj).partData, PartContextType.MATERIAL))
                .AddField<object>("wallThickness", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.WALL_THICKNESS))
                .AddField<object>("floorThickness", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.FLOOR_THICKNESS))
                .AddField<object>("connectionType", "string", obj => ExtractPartDataStringValueFromPartData(((dynamic)obj).partData, PartContextType.CONNECTION_TYPE))
                .AddField<object>("boundingShape", "string", obj => ExtractPartDataStringValueFromPartData(((dynamic)obj).partData, PartContextType.BOUNDING_SHAPE))
                .AddField<object>("height", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.HEIGHT))
                .AddField<object>("diameter", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.DIAMETER))
                .AddField<object>("length", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.LENGTH))
                .AddField<object>("width", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.WIDTH))
                .AddField<object>("rimToSumpHeight", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.RIM_TO_SUMP_HEIGHT))
                .AddField<object>("barrelHeight", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.BARREL_HEIGHT))
                .AddField<object>("riserHeight", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.RISER_HEIGHT))
                .AddField<object>("innerDiameter", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.INNER_DIAMETER))
                .AddField<object>("innerLength", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.INNER_LENGTH))
                .AddField<object>("innerWidth", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.INNER_WIDTH))
                .AddField<object>("frameHeight", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.FRAME_HEIGHT))
                .AddField<object>("frameDiameter", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.FRAME_DIAMETER))
                .AddField<object>("frameLength", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.FRAME_LENGTH))
                .AddField<object>("frameWidth", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.FRAME_WIDTH))
                .AddField<object>("frame", "string", obj => ExtractPartDataStringValueFromPartData(((dynamic)obj).partData, PartContextType.FRAME))
                .AddField<object>("grate", "string", obj => ExtractPartDataStringValueFromPartData(((dynamic)obj).partData, PartContextType.GRATE))
                .AddField<object>("cover", "string", obj => ExtractPartDataStringValueFromPartData(((dynamic)obj).partData, PartContextType.COVER))
                .AddField<object>("verticalPipeClearance", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.VERTICAL_PIPE_CLEARANCE))
                .AddField<object>("horizontalPipeClearance", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.HORIZONTAL_PIPE_CLEARANCE))
                .AddField<object>("barrelPipeClearance", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.BARREL_PIPE_CLEARANCE))
                .AddField<object>("coneHeight", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.CONE_HEIGHT))
                .AddField<object>("slabThickness", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.SLAB_THICKNESS))
                // StructInletOutlet-specific fields (not already defined by StructJunction)
                .AddField<object>("headwallBaseWidth", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.HEADWALL_BASE_WIDTH))
                .AddField<object>("headwallBaseThickness", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.HEADWALL_BASE_THICKNESS))
                .AddField<object>("headwallTopWidth", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.HEADWALL_TOP_WIDTH))
                .AddField<object>("headwallTopThickness", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.HEADWALL_TOP_THICKNESS))
                .AddField<object>("wingBackHeight", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.WING_BACK_HEIGHT))
                .AddField<object>("wingFrontHeight", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.WING_FRONT_HEIGHT))
                .AddField<object>("wingLength", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.WING_LENGTH))
                .AddField<object>("wingThickness", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.WING_THICKNESS))
                .AddField<object>("apronBackThickness", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.APRON_BACK_THICKNESS))
                .AddField<object>("apronFrontThickness", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.APRON_FRONT_THICKNESS))
                .AddField<object>("apronLength", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.APRON_LENGTH))
                .AddField<object>("apronWidth", "number", obj => ExtractPartDataValueFromPartData(((dynamic)obj).partData, PartContextType.APRON_WIDTH))
            )
            .Build()
            .Register("civil3d_structure", GetStructures);
    }
}
