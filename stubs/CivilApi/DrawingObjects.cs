// Stand-in for the civil add-on's drawing objects that the other files here do not hold
// (Autodesk.Civil.DatabaseServices): corridors, baselines, assemblies and subassemblies, profiles and
// profile views, sample lines, sections and section views, gravity, pressure and drainage networks
// (catchments, ponds, channels), parcels and sites, cogo points and point groups, feature lines,
// bridges, intersections, rail turnouts, labels, and the recorded surface edit operations. Stored
// data are public settable properties; id getters read the drawing's objects; derived values are
// computed from stored data.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class AppliedAssembly
    {
        public ObjectId AssemblyId { get; set; }
    }

    public class Assembly : Entity
    {
        public ObjectId CodeSetStyleId { get; set; }
        public List<AssemblyGroup> Groups { get; set; } = new();
        public Point3d Location { get; set; }
        public List<OffsetAssembly> OffsetAssemblies { get; set; } = new();
        public string Type { get; set; } = "Undivided";
    }

    public class AssemblyGroup
    {
        public List<ObjectId> SubassemblyIds { get; set; } = new();
        public ObjectIdCollection GetSubassemblyIds() => new(SubassemblyIds);
        public string Name { get; set; }
    }

    public class Baseline
    {
        public ObjectId AlignmentId { get; set; }
        public string BaselineGuid { get; set; }
        public List<BaselineRegion> BaselineRegions { get; set; } = new();
        public string BaselineType { get; set; } = "MainBaseline";
        public double EndStation { get; set; }
        public ObjectId FeatureLineId { get; set; }
        public SubassemblyTargetInfoCollection GetTargets() => new(Targets);
        public List<SubassemblyTargetInfo> Targets { get; set; } = new();
        public bool IsFeatureLineBased() => !FeatureLineId.IsNull;
        public string Name { get; set; }
        public bool NeedsProcessing { get; set; }
        public ObjectId ProfileId { get; set; }
        public List<double> Stations { get; set; } = new();
        public double[] SortedStations() => Stations.OrderBy(s => s).ToArray();
        public double StartStation { get; set; }
    }

    public class BaselineRegion
    {
        public List<double> AdditionalStationList { get; set; } = new();
        public double[] AdditionalStations() => AdditionalStationList.ToArray();
        public List<AppliedAssembly> AppliedAssemblies { get; set; } = new();
        public AppliedAssemblySetting AppliedAssemblySetting { get; set; } = new();
        public ObjectId AssemblyId { get; set; }
        public double EndStation { get; set; }
        public SubassemblyTargetInfoCollection GetTargets() => new(Targets);
        public List<SubassemblyTargetInfo> Targets { get; set; } = new();
        public string Name { get; set; }
        public bool NeedsProcessing { get; set; }
        public List<OffsetBaseline> OffsetBaselines { get; set; } = new();
        public string RegionGUID { get; set; }
        public List<double> Stations { get; set; } = new();
        public double[] SortedStations() => Stations.OrderBy(s => s).ToArray();
        public double StartStation { get; set; }
    }

    public class Bridge : Entity
    {
        public string BridgeGuid { get; set; }
        public ObjectId DeckId { get; set; }
        public List<ObjectId> AbutmentIds { get; set; } = new();
        public ObjectIdCollection GetAbutmentIds() => new(AbutmentIds);
        public List<ObjectId> AllStructureIds { get; set; } = new();
        public ObjectIdCollection GetAllStructureIds() => new(AllStructureIds);
        public List<ObjectId> FoundationIds { get; set; } = new();
        public ObjectIdCollection GetFoundationIds() => new(FoundationIds);
        public List<ObjectId> GenericObjectIds { get; set; } = new();
        public ObjectIdCollection GetGenericObjectIds() => new(GenericObjectIds);
        public List<ObjectId> GirderGroupIds { get; set; } = new();
        public ObjectIdCollection GetGirderGroupIds() => new(GirderGroupIds);
        public List<ObjectId> GirderIds { get; set; } = new();
        public ObjectIdCollection GetGirderIds() => new(GirderIds);
        public List<ObjectId> PierIds { get; set; } = new();
        public ObjectIdCollection GetPierIds() => new(PierIds);
    }

    public class BridgeAbutment : BridgeStructure
    {
        public ObjectId FoundationId { get; set; }
    }

    public class BridgeFoundation : BridgeStructure
    {
        public ObjectId AbutmentId { get; set; }
        public ObjectId PierId { get; set; }
    }

    public class BridgeGenericObject : BridgeStructure
    {
        public string GenericObjectType { get; set; } = "";
    }

    public class BridgeGirder : BridgeStructure
    {
        public ObjectId GirderGroupId { get; set; }
    }

    public class BridgeGirderGroup : BridgeStructure
    {
        public List<ObjectId> GirderIds { get; set; } = new();
        public ObjectIdCollection GetGirderIds() => new(GirderIds);
    }

    public class BridgePier : BridgeStructure
    {
        public ObjectId FoundationId { get; set; }
    }

    public class BridgeStructure : Entity
    {
        public ObjectId BridgeId { get; set; }
        public string BridgeStructureGuid { get; set; }
        public string BridgeStructureType { get; set; } = "";
        public List<ObjectId> ContentIds { get; set; } = new();
        public ObjectIdCollection GetContentIds() => new(ContentIds);
    }

    public class Catchment : Entity
    {
        public double Area2d { get; set; }
        public Point2dCollection BoundaryPolyline2d { get; set; } = new();
        public Point3dCollection BoundaryPolyline3d { get; set; } = new();
        public List<object> ChannelFlowSegments { get; set; } = new();
        public double ChannelFlowTravelTime { get; set; }
        public ObjectId ContainingGroupId { get; set; }
        public Point3d DischargePoint { get; set; }
        public bool Exclusionary { get; set; }
        public FlowPath? FlowPath { get; set; }
        public double FlowPathLength { get; set; }
        public List<ObjectId> AvailableCatchmentLabelIds { get; set; } = new();
        public ObjectIdCollection GetAvailableCatchmentLabelIds() => new(AvailableCatchmentLabelIds);
        public List<ObjectId> AvailableFlowSegmentLabelIds { get; set; } = new();
        public ObjectIdCollection GetAvailableFlowSegmentLabelIds() => new(AvailableFlowSegmentLabelIds);
        public Point3d HydrologicallyMostDistantPoint { get; set; }
        public double Perimeter2d { get; set; }
        public ObjectId ReferenceDischargeObjectId { get; set; }
        public ObjectId ReferencePipeNetworkId { get; set; }
        public ObjectId ReferenceSurfaceId { get; set; }
        public double RunoffCoefficient { get; set; }
        public string RunoffMethod { get; set; } = "";
        public List<object> ShallowFlowSegments { get; set; } = new();
        public double ShallowFlowTravelTime { get; set; }
        public List<object> SheetFlowSegments { get; set; } = new();
        public double SheetFlowTravelTime { get; set; }
        public double TimeOfConcentration { get; set; }
        public string TimeOfConcentrationCalculationMethod { get; set; } = "";
    }

    public class CatchmentGroup : DBObject
    {
        public List<ObjectId> AllCatchmentIds { get; set; } = new();
        public ObjectIdCollection GetAllCatchmentIds() => new(AllCatchmentIds);
    }

    public class Channel : Entity
    {
        public double AverageLossCoefficient { get; set; }
        public ObjectId BaselineId { get; set; }
        public ChannelBaselineType BaselineType { get; set; }
        public Point2d CrossSectionBaseOffset { get; set; }
        public ChannelDesignCrossSection? CrossSectionData { get; set; }
        public ObjectId EndConnectionId { get; set; }
        public double EndElevation { get; set; }
        public double EndStation { get; set; }
        public double EntryLossCoefficient { get; set; }
        public double ExitLossCoefficient { get; set; }
        public bool IsLongitudinalSlopesValid { get; set; }
        public bool IsStationRangeDefined { get; set; }
        public double Length2D { get; set; }
        public double LongitudinalSlope { get; set; }
        public ChannelSlopeSegment[] LongitudinalSlopes { get; set; } = [];
        public double ManningCoefficient { get; set; }
        public ObjectId ProfileId { get; set; }
        public ObjectId StartConnectionId { get; set; }
        public double StartElevation { get; set; }
        public double StartStation { get; set; }
    }

    public class ChannelSlopeSegment
    {
        public string Name { get; set; } = "";
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        public double Slope { get; set; }
        public double StartElevation { get; set; }
        public double EndElevation { get; set; }
        public double Length => EndStation - StartStation;
    }

    public class ChannelDesignCrossSectionRectangular : ChannelDesignCrossSection
    {
        public double Height { get; set; }
        public double Width { get; set; }
    }

    public class ChannelDesignCrossSectionTrapezoidal : ChannelDesignCrossSection
    {
        public double BottomWidth { get; set; }
        public double Depth { get; set; }
        public double SideSlope { get; set; }
    }

    public class ChannelDesignCrossSectionTriangular : ChannelDesignCrossSection
    {
        public double Height { get; set; }
        public string Side { get; set; } = "";
        public double SideSlope { get; set; }
    }

    public class CogoPoint : Entity
    {
        public double Convergence { get; set; }
        /// <summary>
        /// Elevation here is read-only and is always Location.Z. In the add-on, a cogo point's
        /// Elevation can also be set.
        /// </summary>
        public double Elevation => Location.Z;
        public double ElevationOverride { get; set; }
        public string FullDescription { get; set; }
        public double GridEasting { get; set; }
        public double GridNorthing { get; set; }
        public ObjectId LabelStyleIdOverride { get; set; }
        public double Latitude { get; set; }
        public Point3d Location { get; set; }
        public double Longitude { get; set; }
        public string PointName { get; set; }
        public uint PointNumber { get; set; }
        public ObjectId PrimaryPointGroupId { get; set; }
        public string RawDescription { get; set; }
        public ObjectId StyleIdOverride { get; set; }
    }

    public class Corridor : Entity
    {
        public List<Baseline> Baselines { get; set; } = new();
        public ObjectId CodeSetStyleId { get; set; }
        public List<CorridorSurface> CorridorSurfaces { get; set; } = new();
        public List<string> LinkCodes { get; set; } = new();
        public string[] GetLinkCodes() => LinkCodes.ToArray();
        public List<string> PointCodes { get; set; } = new();
        public string[] GetPointCodes() => PointCodes.ToArray();
        public List<string> ShapeCodes { get; set; } = new();
        public string[] GetShapeCodes() => ShapeCodes.ToArray();
        public bool IsOutOfDate { get; set; }
        public bool RebuildAutomatic { get; set; }
        public string RegionLockMode { get; set; } = "Geometry";
        public List<CorridorSlopePattern> SlopePatterns { get; set; } = new();
    }

    public class CorridorSlopePattern
    {
        public string BaselineGuid { get; set; }
        public ObjectId BaselineId { get; set; }
        public double EndStation { get; set; }
        public string FeatureLine1CodeName { get; set; }
        public ObjectId FeatureLine1Style { get; set; }
        public string FeatureLine2CodeName { get; set; }
        public ObjectId FeatureLine2Style { get; set; }
        public double StartStation { get; set; }
        public ObjectId StyleId { get; set; }
    }

    public class CorridorSurface
    {
        public List<object> Boundaries { get; set; } = new();
        public string Description { get; set; }
        public List<string> FeatureLineCodeList { get; set; } = new();
        public string[] FeatureLineCodes() => FeatureLineCodeList.ToArray();
        public bool IsBuild { get; set; }
        public List<string> LinkCodeList { get; set; } = new();
        public string[] LinkCodes() => LinkCodeList.ToArray();
        public List<object> Masks { get; set; } = new();
        public string Name { get; set; }
        public string OverhangCorrection { get; set; }
        public List<string> PointCodeList { get; set; } = new();
        public string[] PointCodes() => PointCodeList.ToArray();
        public ObjectId RenderMaterialId { get; set; }
        public ObjectId SurfaceId { get; set; }
        public ObjectId SurfaceStyleId { get; set; }
    }

    public class FeatureLine : Entity
    {
        public int CurvesCount { get; set; }
        public int ElevationPointsCount { get; set; }
        public Point3d EndPoint { get; set; }
        public double Length2D { get; set; }
        public double Length3D { get; set; }
        public double MaxElevation { get; set; }
        public double MaxGrade { get; set; }
        public double MinElevation { get; set; }
        public double MinGrade { get; set; }
        public int PIPointsCount { get; set; }
        public int PointsCount { get; set; }
        public ObjectId RelativeSurfaceId { get; set; }
        public ObjectId SiteId { get; set; }
        public Point3d StartPoint { get; set; }
    }

    public class FlowPath
    {
        public int FlowSegmentCount => FlowSegments.Count;
        public List<object> FlowSegments { get; set; } = new();
        public object[] GetFlowSegments() => FlowSegments.ToArray();
        public List<Point3d> Path { get; set; } = new();
        public Point3dCollection GetPath() => new(Path);
    }

    public class GridLocation
    {
        public int ColumnIndex { get; set; }
        public int RowIndex { get; set; }
    }

    public class Interference : Entity
    {
        public ObjectId Network1Id { get; set; }
        public ObjectId Network2Id { get; set; }
    }

    public class Intersection : Entity
    {
        public Point3d Location { get; set; }
        public ObjectId MainRoadAlignmentId { get; set; }
        public ObjectId CrossingRoadAlignmentId { get; set; }
        public ObjectId CorridorId { get; set; }
        public string GradeRuleType { get; set; } = "PrimaryRoadCrownMaintained";
        public string RoadwayDrivingDirection { get; set; } = "RightSideOfTheRoad";
        public List<IntersectionRegion> IntersectionRegions { get; set; } = new();
        public List<IntersectionRoad> IntersectionRoads { get; set; } = new();
    }

    public class IntersectionRegion
    {
        public double Angle { get; set; }
        public ObjectId CurbReturnAlignmentId { get; set; }
        public ObjectId CurbReturnProfileId { get; set; }
        public ObjectId InAlignmentId { get; set; }
        public string Name { get; set; }
        public ObjectId OutAlignmentId { get; set; }
    }

    public class IntersectionRoad
    {
        public ObjectId CenterlineAlignmentId { get; set; }
        public ObjectId CenterlineProfileId { get; set; }
        public ObjectId OffsetLeftAlignmentId { get; set; }
        public ObjectId OffsetLeftProfileId { get; set; }
        public ObjectId OffsetRightAlignmentId { get; set; }
        public ObjectId OffsetRightProfileId { get; set; }
    }

    public class Label : LabelBase
    {
        public double AnchorMarkerRotationAngle { get; set; }
        public ObjectId AnchorMarkerStyleId { get; set; }
        public bool CanRotate { get; set; }
        public string DimensionAnchorOption { get; set; } = "";
        public double DimensionAnchorValue { get; set; }
        public bool Dragged { get; set; }
        public Vector3d DraggedOffset { get; set; }
        public bool Flipped { get; set; }
        public Point3d LabelLocation { get; set; }
        public string LeaderAttachment { get; set; }
        public string LeaderTailVisibility { get; set; }
        public string LeaderVisibility { get; set; }
        public bool Pinned { get; set; }
        public bool Reversed { get; set; }
        public double RotationAngle { get; set; }
    }

    public class LabelBase : Entity
    {
        public bool AllowsAnchorMarker { get; set; }
        public bool AllowsDimensionAnchors { get; set; }
        public bool AllowsDragging { get; set; }
        public bool AllowsFlipping { get; set; }
        public bool AllowsLeaderAttachment { get; set; }
        public bool AllowsPinning { get; set; }
        public bool AllowsReversing { get; set; }
        public string AutoStagger { get; set; }
        public ObjectId FeatureId { get; set; }
        public string LabelType { get; set; } = "";
        public string Mask { get; set; }
        public string RotationType { get; set; } = "";
        public ObjectId ViewId { get; set; }
        /// <summary>The text the label draws, as DBText and MText pieces.</summary>
        [Persist] internal List<Autodesk.AutoCAD.DatabaseServices.Entity> TextPieces { get; set; } = new();
        /// <summary>Hands back copies of the text pieces, which are in no database.</summary>
        public override void Explode(DBObjectCollection entitySet) => entitySet.AddRange(TextPieces.Select(p => p.Clone()));
    }

    public class LabelGroup : LabelBase
    {
        public int SubEntityCount { get; set; }
    }

    public class Network : Entity
    {
        public ObjectId PartsListId { get; set; }
        public ObjectIdCollection GetPipeIds() => CivilDb.Ids<Pipe>(Database, p => p.NetworkId == ObjectId);
        public ObjectIdCollection GetStructureIds() => CivilDb.Ids<Structure>(Database, p => p.NetworkId == ObjectId);
        public ObjectId ReferenceAlignmentId { get; set; }
        public string ReferenceAlignmentName => CivilDb.NameOf(ReferenceAlignmentId);
        public ObjectId ReferenceSurfaceId { get; set; }
        public string ReferenceSurfaceName => CivilDb.NameOf(ReferenceSurfaceId);
    }

    public class OffsetAssembly
    {
        public List<AssemblyGroup> Groups { get; set; } = new();
        public string Name { get; set; }
        public Point2d Offset { get; set; }
    }

    public class OffsetBaseline
    {
        public ObjectId AlignmentId { get; set; }
        public string BaselineType { get; set; } = "OffsetBaseline";
        public double EndStation { get; set; }
        public ObjectId FeatureLineId { get; set; }
        public ObjectId FeatureLineIdVertical { get; set; }
        public bool IsFeatureLineBased() => !FeatureLineId.IsNull;
        public string Name { get; set; }
        public string OffsetGUID { get; set; }
        public ObjectId ProfileId { get; set; }
        public List<double> Stations { get; set; } = new();
        public double[] SortedStations() => Stations.OrderBy(s => s).ToArray();
        public double StartStation { get; set; }
    }

    public class Parcel : Entity
    {
        public double Area { get; set; }
        public ObjectId SiteId { get; set; }
        public int TaxId { get; set; }
        public string Address { get; set; } = "";
        public Point3d AreaLocation { get; set; }
        public Point3d EndPoint { get; set; }
        public int Number { get; set; }
        public Point3d StartPoint { get; set; }
    }

    public class Part : Entity
    {
        public int ConnectedPartCount { get; set; }
        public double KnownFlow { get; set; }
        public ObjectId NetworkId { get; set; }
        public string PartDescription { get; set; }
        public string PartFamilyName { get; set; }
        public string PartSizeName { get; set; }
        public PartType PartType { get; set; }
        public ObjectId RefAlignmentId { get; set; }
        public ObjectId RefSurfaceId { get; set; }
        public PartDataRecord PartData { get; set; } = new();
    }

    public class PartDataRecord
    {
        public List<PartDataField> DataFields { get; set; } = new();
        public PartDataField GetDataFieldBy(PartContextType contextType) => DataFields.FirstOrDefault(f => f.Context == contextType) ?? throw new ArgumentException($"No field {contextType}");
    }

    public class Pipe : Part
    {
        public double AverageLoss { get; set; }
        public double Bearing { get; set; }
        public double CoverOfEndpoint { get; set; }
        public double CoverOfStartPoint { get; set; }
        public string CrossSectionalShape { get; set; } = "Circular";
        public double EndOffset { get; set; }
        public Point3d EndPoint { get; set; }
        public double EndStation { get; set; }
        public ObjectId EndStructureId { get; set; }
        public double EnergyGradeLineDown { get; set; }
        public double EnergyGradeLineUp { get; set; }
        public double EntryLoss { get; set; }
        public double ExitLoss { get; set; }
        public string FlowDirection { get; set; } = "StartToEnd";
        public string FlowDirectionMethod { get; set; } = "BySlope";
        public double FlowRate { get; set; }
        public bool HasManningCoefficient { get; set; }
        public string HoldOnResizeType { get; set; } = "Invert";
        public double HydraulicGradeLineDown { get; set; }
        public double HydraulicGradeLineUp { get; set; }
        public double InnerDiameterOrWidth { get; set; }
        public double InnerHeight { get; set; }
        public double JunctionLoss { get; set; }
        public double Length2D => Math.Sqrt(Math.Pow(EndPoint.X - StartPoint.X, 2) + Math.Pow(EndPoint.Y - StartPoint.Y, 2));
        public double Length2DCenterToCenter { get; set; }
        public double Length2DToInsideEdge { get; set; }
        public double Length3D => StartPoint.DistanceTo(EndPoint);
        public double Length3DCenterToCenter { get; set; }
        public double Length3DToInsideEdge { get; set; }
        public double ManningCoefficient { get; set; }
        public string Material { get; set; } = "";
        public double MaximumCover { get; set; }
        public double MinimumCover { get; set; }
        public double OuterDiameterOrWidth { get; set; }
        public double Radius { get; set; }
        public double ReturnPeriod { get; set; }
        public double Slope => Length2D == 0 ? 0 : (EndPoint.Z - StartPoint.Z) / Length2D;
        public double StartOffset { get; set; }
        public Point3d StartPoint { get; set; }
        public double StartStation { get; set; }
        public ObjectId StartStructureId { get; set; }
        public string SubEntityType { get; set; } = "Straight";
    }

    public class PointGroup : DBObject
    {
        /// <summary>
        /// The all-points group gives every cogo point in the drawing. Any other group gives only
        /// the points whose PrimaryPointGroupId is this group. In the add-on, a group's members
        /// come from its own query, and one point can belong to several groups.
        /// </summary>
        public uint[] GetPointNumbers() => CivilDb.All<CogoPoint>(Database).Where(p => IsAllPointsGroup ? true : p.PrimaryPointGroupId == ObjectId).Select(p => p.PointNumber).ToArray();
        public bool IsAllPointsGroup { get; set; }
        public bool IsElevationOverridden { get; set; }
        public bool IsLocked { get; set; }
        public bool IsOutOfDate { get; set; }
        public bool IsPointLabelStyleOverridden { get; set; }
        public bool IsPointStyleOverridden { get; set; }
        public bool IsRawDescriptionOverridden { get; set; }
        public ObjectId PointLabelStyleId { get; set; }
        public ObjectId PointStyleId { get; set; }
        public int PointsCount => GetPointNumbers().Length;
        public string RawDescription { get; set; }
    }

    public class Pond : StormWaterControl
    {
        public double BottomInfiltrationRate { get; set; }
        public double Freeboard { get; set; }
        public string StageStorageCalculationMethod { get; set; } = "";
        public string GetStageStorageCalculationMethod() => StageStorageCalculationMethod;
        public string InfiltrationType { get; set; } = "";
        public double InitialDepth { get; set; }
        public string PerimeterType { get; set; } = "";
        public string PondType { get; set; } = "";
        public double Porosity { get; set; }
        public double TravelTimeLength { get; set; }
        public double VelocityRoughness { get; set; }
        public string VelocityType { get; set; } = "";
    }

    public class PressureAppurtenance : PressurePart
    {
        public double InsertionPointOffset { get; set; }
        public double InsertionPointStation { get; set; }
        public Point3d Location { get; set; }
    }

    public class PressureFitting : PressurePart
    {
        public double InsertionPointOffset { get; set; }
        public double InsertionPointStation { get; set; }
        public Point3d Location { get; set; }
        public double ResultantHorizontalAngle { get; set; }
        public double ResultantVerticalAngle { get; set; }
    }

    public class PressureNetworkPartData
    {
        public uint[] GetAllPropertyIds() => Properties.Keys.ToArray();
        public Dictionary<uint, object> Properties { get; set; } = new();
        public PressurePartProperty GetProperty(uint propertyId) => new() { HasValue = Properties.ContainsKey(propertyId), Value = Properties.GetValueOrDefault(propertyId) };
    }

    public class PressurePart : Entity
    {
        public int ConnectionCount => Connections.Count;
        public List<PressurePartConnection> Connections { get; set; } = new();
        public PressurePartConnection GetConnectionAt(int index) => Connections[index];
        public ObjectId NetworkId { get; set; }
        public string PartDescription { get; set; }
        public string PartFamilyName { get; set; }
        public string PartType { get; set; } = "";
        public ObjectId ReferenceAlignmentId { get; set; }
        public ObjectId ReferenceSurfaceId { get; set; }
        public PressureNetworkPartData PartData { get; set; } = new();
    }

    public class PressurePartConnection
    {
        public ObjectId ConnectedId { get; set; }
        public int ConnectedIndex { get; set; }
        public double Deflection { get; set; }
        public Vector3d Direction { get; set; }
        public double EngagementLength { get; set; }
        public string JointEndType { get; set; } = "";
        public double NominalDiameter { get; set; }
        public bool Open { get; set; }
        public double OutsideDiameter { get; set; }
        public Point3d Position { get; set; }
        public double WallThickness { get; set; }
    }

    public class PressurePartProperty
    {
        public bool HasValue { get; set; }
        public object? Value { get; set; }
    }

    public class PressurePipe : PressurePart
    {
        public double Bearing { get; set; }
        public double Bulge { get; set; }
        public Point3d CenterPointLocation { get; set; }
        public double ChordLength { get; set; }
        public double EndDir { get; set; }
        public double EndElevation { get; set; }
        public double EndOffset { get; set; }
        public ObjectId EndPartId { get; set; }
        public Point3d EndPoint { get; set; }
        public double EndStation { get; set; }
        public bool HasVerticalSegments { get; set; }
        public double HorizontalRadius { get; set; }
        public double InnerDiameter { get; set; }
        public bool IsCurve { get; set; }
        public bool IsVerticalCurve { get; set; }
        public bool IsVerticalSag { get; set; }
        public double Length2DCenterToCenter => Math.Sqrt(Math.Pow(EndPoint.X - StartPoint.X, 2) + Math.Pow(EndPoint.Y - StartPoint.Y, 2));
        public double Length3DCenterToCenter => StartPoint.DistanceTo(EndPoint);
        public double MaximumCover { get; set; }
        public double MinimumCover { get; set; }
        public double NominalDiameter { get; set; }
        public double OuterDiameter { get; set; }
        public double Slope => Length2DCenterToCenter == 0 ? 0 : (EndPoint.Z - StartPoint.Z) / Length2DCenterToCenter;
        public double StartDir { get; set; }
        public double StartElevation { get; set; }
        public double StartOffset { get; set; }
        public ObjectId StartPartId { get; set; }
        public Point3d StartPoint { get; set; }
        public double StartStation { get; set; }
        public double VerticalRadius { get; set; }
        public double WallThickness { get; set; }
    }

    public class PressurePipeNetwork : Entity
    {
        public ObjectIdCollection GetAppurtenanceIds() => CivilDb.Ids<PressureAppurtenance>(Database, p => p.NetworkId == ObjectId);
        public ObjectIdCollection GetFittingIds() => CivilDb.Ids<PressureFitting>(Database, p => p.NetworkId == ObjectId);
        public ObjectIdCollection GetPipeIds() => CivilDb.Ids<PressurePipe>(Database, p => p.NetworkId == ObjectId);
        public double MaximumElevation { get; set; }
        public double MinimumElevation { get; set; }
        public ObjectId PartsListId { get; set; }
        public List<PressurePipeRun> PipeRuns { get; set; } = new();
        public ObjectId ReferenceAlignmentId { get; set; }
        public string ReferenceAlignmentName => CivilDb.NameOf(ReferenceAlignmentId);
        public ObjectId ReferenceSurfaceId { get; set; }
    }

    public class PressurePipeRun
    {
        public ObjectId AlignmentId { get; set; }
        public List<ObjectId> PartIds { get; set; } = new();
        public ObjectIdCollection GetPartIds() => new(PartIds);
        public string Name { get; set; }
        public ObjectId ProfileId { get; set; }
        public ObjectId ReferenceProfileId { get; set; }
        public double VerticalOffset { get; set; }
        public string VerticalOffsetType { get; set; } = "";
    }

    public class Profile : Entity
    {
        public ObjectId AlignmentId { get; set; }
        public ObjectId DataSourceId { get; set; }
        public ObjectId DesignCheckSetId { get; set; }
        public bool DesignSpeedBased { get; set; }
        /// <summary>
        /// Only each entity's start and end elevations count here, so a crest curve's high point
        /// above both its ends does not raise the maximum, and a sag's low point does not lower the
        /// minimum. The add-on's range covers the whole profile.
        /// </summary>
        public double ElevationMax => Entities.Count == 0 ? 0 : Entities.Max(e => Math.Max(e.StartElevation, e.EndElevation));
        public double ElevationMin => Entities.Count == 0 ? 0 : Entities.Min(e => Math.Min(e.StartElevation, e.EndElevation));
        public double EndingStation => Entities.Count == 0 ? 0 : Entities.Max(e => e.EndStation);
        public List<ProfileEntity> Entities { get; set; } = new();
        public double Length => EndingStation - StartingStation;
        public double Offset { get; set; }
        public OffsetProfileParameters OffsetParameters { get; set; } = new();
        public bool Plinegen { get; set; }
        public ProfileType ProfileType { get; set; } = ProfileType.FG;
        public double StartingStation => Entities.Count == 0 ? 0 : Entities.Min(e => e.StartStation);
        public string UpdateMode { get; set; } = "Static";
        public bool UseDesignCheckSet { get; set; }
        public bool UseDesignCriteriaFile { get; set; }
    }

    /// <summary>What the profile's vertical curves have in common.</summary>
    public abstract class ProfileCurve : ProfileEntity
    {
        public string CurveType { get; set; } = "";
        public double GradeChange { get; set; }
        public double GradeIn { get; set; }
        public double GradeOut { get; set; }
        public double HighLowPointElevation { get; set; }
        public double HighLowPointStation { get; set; }
        public double K { get; set; }
        public double PVIElevation { get; set; }
        public double PVIStation { get; set; }
    }

    public class ProfileCircular : ProfileCurve
    {
        public double Radius { get; set; }
    }

    public class ProfileEntity
    {
        public double EndElevation { get; set; }
        public double EndStation { get; set; }
        public ProfileEntityType EntityType => this switch
        {
            ProfileTangent => ProfileEntityType.Tangent,
            ProfileCircular => ProfileEntityType.Circular,
            ProfileParabolaSymmetric => ProfileEntityType.ParabolaSymmetric,
            ProfileParabolaAsymmetric => ProfileEntityType.ParabolaAsymmetric,
            _ => ProfileEntityType.None
        };
        public double Length => EndStation - StartStation;
        public double StartElevation { get; set; }
        public double StartStation { get; set; }
    }

    public class ProfileParabolaAsymmetric : ProfileCurve
    {
        public double AsymmetricLength1 { get; set; }
        public double AsymmetricLength2 { get; set; }
    }

    public class ProfileParabolaSymmetric : ProfileCurve
    {
        public double Radius { get; set; }
    }

    public class ProfileTangent : ProfileEntity
    {
        public double Grade { get; set; }
    }

    public class ProfileView : Entity
    {
        public ObjectId AlignmentId { get; set; }
        public BandSet Bands { get; set; } = new();
        public double ElevationMax { get; set; }
        public double ElevationMin { get; set; }
        public bool ElevationRangeMode { get; set; }
        public List<ObjectId> AvailablePipeProfileLabelIds { get; set; } = new();
        public ObjectIdCollection GetAvailablePipeProfileLabelIds() => new(AvailablePipeProfileLabelIds);
        public List<ObjectId> AvailableSpanningPipeProfileLabelIds { get; set; } = new();
        public ObjectIdCollection GetAvailableSpanningPipeProfileLabelIds() => new(AvailableSpanningPipeProfileLabelIds);
        public List<ObjectId> AvailableStructureProfileLabelIds { get; set; } = new();
        public ObjectIdCollection GetAvailableStructureProfileLabelIds() => new(AvailableStructureProfileLabelIds);
        public List<ObjectId> ProfileViewLabelIds { get; set; } = new();
        public ObjectIdCollection GetProfileViewLabelIds() => new(ProfileViewLabelIds);
        public Point3d Location { get; set; }
        public double StationEnd { get; set; }
        public bool StationRangeMode { get; set; }
        public double StationStart { get; set; }
    }

    public class SampleLine : Entity
    {
        public List<ObjectId> SectionIds { get; set; } = new();
        public ObjectIdCollection GetSectionIds() => new(SectionIds);
        public List<ObjectId> SectionViewIds { get; set; } = new();
        public ObjectIdCollection GetSectionViewIds() => new(SectionViewIds);
        public ObjectId GroupId { get; set; }
        public bool LockToStation { get; set; }
        public int Number { get; set; }
        public double Station { get; set; }
        public List<SampleLineVertex> Vertices { get; set; } = new();
    }

    public class SampleLineGroup : Entity
    {
        public ObjectId DefaultSamplineLabelStyleId { get; set; }
        public ObjectId DefaultSamplineStyleId { get; set; }
        public List<ObjectId> MassHaulViewIds { get; set; } = new();
        public ObjectIdCollection GetMassHaulViewIds() => new(MassHaulViewIds);
        public List<ObjectId> SampleLineIds { get; set; } = new();
        public ObjectIdCollection GetSampleLineIds() => new(SampleLineIds);
        public ObjectId ParentAlignmentId { get; set; }
        public List<SectionViewGroup> SectionViewGroups { get; set; } = new();
    }

    public class Section : Entity
    {
        public ObjectId CorridorSurfaceId { get; set; }
        public double LeftOffset { get; set; }
        public double LeftSwathWidth { get; set; }
        public double MaximumElevation { get; set; }
        public double MinmumElevation { get; set; }
        public double RightOffset { get; set; }
        public double RightSwathWidth { get; set; }
        public ObjectId SampleLineId { get; set; }
        public List<SectionPoint> SectionPoints { get; set; } = new();
        public ObjectId SourceId { get; set; }
        public string SourceName { get; set; }
        public string SourceType { get; set; } = "TinSurface";
        public double Station { get; set; }
        public string UpdateMode { get; set; } = "Dynamic";
    }

    public class SectionView : Entity
    {
        public BandSet Bands { get; set; } = new();
        public double ElevationMax { get; set; }
        public double ElevationMin { get; set; }
        public List<ObjectId> PipeSectionLabelIds { get; set; } = new();
        public ObjectIdCollection GetPipeSectionLabelIds() => new(PipeSectionLabelIds);
        public List<ObjectId> SectionCorridorPointLabelGroupIds { get; set; } = new();
        public ObjectIdCollection GetSectionCorridorPointLabelGroupIds() => new(SectionCorridorPointLabelGroupIds);
        public List<ObjectId> SectionCrossingLabelIds { get; set; } = new();
        public ObjectIdCollection GetSectionCrossingLabelIds() => new(SectionCrossingLabelIds);
        public List<ObjectId> SectionGradeBreakLabelGroupIds { get; set; } = new();
        public ObjectIdCollection GetSectionGradeBreakLabelGroupIds() => new(SectionGradeBreakLabelGroupIds);
        public List<ObjectId> SectionMinorOffsetLabelGroupIds { get; set; } = new();
        public ObjectIdCollection GetSectionMinorOffsetLabelGroupIds() => new(SectionMinorOffsetLabelGroupIds);
        public List<ObjectId> SectionOffsetLabelGroupIds { get; set; } = new();
        public ObjectIdCollection GetSectionOffsetLabelGroupIds() => new(SectionOffsetLabelGroupIds);
        public List<ObjectId> SectionProjectionLabelIds { get; set; } = new();
        public ObjectIdCollection GetSectionProjectionLabelIds() => new(SectionProjectionLabelIds);
        public List<ObjectId> SectionSegmentLabelGroupIds { get; set; } = new();
        public ObjectIdCollection GetSectionSegmentLabelGroupIds() => new(SectionSegmentLabelGroupIds);
        public List<ObjectId> SectionViewDepthLabelIds { get; set; } = new();
        public ObjectIdCollection GetSectionViewDepthLabelIds() => new(SectionViewDepthLabelIds);
        /// <summary>
        /// Each call builds a new group that carries only the stored name, and gives null when the
        /// name is empty. In the add-on, the call gives the group the sample line group holds.
        /// </summary>
        public SectionViewGroup? GetSectionViewGroup() => SectionViewGroupName == "" ? null : new() { Name = SectionViewGroupName };
        public List<ObjectId> SectionViewOffsetElevationLabelIds { get; set; } = new();
        public ObjectIdCollection GetSectionViewOffsetElevationLabelIds() => new(SectionViewOffsetElevationLabelIds);
        public List<ObjectId> StructureSectionLabelIds { get; set; } = new();
        public ObjectIdCollection GetStructureSectionLabelIds() => new(StructureSectionLabelIds);
        public List<SectionViewGraphOverride> GraphOverrides { get; set; } = new();
        public bool IsElevationRangeAutomatic { get; set; }
        public bool IsOffsetRangeAutomatic { get; set; }
        public Point3d Location { get; set; }
        public double OffsetLeft { get; set; }
        public double OffsetRight { get; set; }
        public List<SectionViewProfileGradePoint> ProfileGradePoints { get; set; } = new();
        public ObjectId SampleLineId { get; set; }
        public string SectionViewGroupName { get; set; } = "";
    }

    public class SectionViewProfileGradePoint
    {
        public ObjectId AlignmentId { get; set; }
        public bool IsShow { get; set; }
        public ObjectId MarkerStyleId { get; set; }
        public ObjectId ProfileId { get; set; }
    }

    public class SampleLineVertex
    {
        public Point3d Location { get; set; }
    }

    public class SectionPoint
    {
        public Point3d Location { get; set; }
    }

    public class SectionViewGraphOverride
    {
        public bool Draw { get; set; }
        public bool UseOverrideStyle { get; set; }
        public string OverrideStyleName { get; set; } = "";
        public ObjectId OverrideStyleId { get; set; }
        public ObjectId SectionId { get; set; }
        public string SectionName { get; set; } = "";
        public List<ObjectId> SectionLabelGroupIds { get; set; } = new();
        public ObjectIdCollection GetSectionLabelGroupIds() => new(SectionLabelGroupIds);
    }

    public class Site : Entity
    {
        public ObjectIdCollection GetAlignmentIds() => CivilDb.Ids<Alignment>(Database, p => p.SiteId == ObjectId);
        public ObjectIdCollection GetFeatureLineIds() => CivilDb.Ids<FeatureLine>(Database, p => p.SiteId == ObjectId);
        public ObjectIdCollection GetParcelIds() => CivilDb.Ids<Parcel>(Database, p => p.SiteId == ObjectId);
    }

    public class StageDesignCollection : List<StageDesignItem>
    {
        public double OverallVoidRatio { get; set; }
        public bool UseOverallVoidRatio { get; set; }
    }

    public class StageDesignItem
    {
        public double Depth { get; set; }
        public double FootprintArea { get; set; }
        public double VoidRatio { get; set; }
        public double Volume => Depth * FootprintArea * VoidRatio;
    }

    public class StageStorageCollection : List<StageStorageItem>
    {
    }

    public class StageStorageItem
    {
        public double Area { get; set; }
        public double Depth { get; set; }
        public double Volume { get; set; }
    }

    public class StormWaterControl : Entity
    {
        public double BottomElevation { get; set; }
        public double Depth => TopElevation - BottomElevation;
        public bool EnableInfiltration { get; set; }
        public List<ObjectId> InflowPipes { get; set; } = new();
        public ObjectIdCollection GetInflowPipes() => new(InflowPipes);
        public List<ObjectId> OutflowPipes { get; set; } = new();
        public ObjectIdCollection GetOutflowPipes() => new(OutflowPipes);
        public StageStorageCollection StageStorage { get; set; } = new();
        public StageStorageCollection GetStageStorage() => StageStorage;
        public Point3d Location { get; set; }
        public double SafetyFactor { get; set; } = 1;
        public double SideInfiltrationRate { get; set; }
        public double TopElevation { get; set; }
    }

    public class Structure : Part
    {
        public Structure() { PartType = PartType.StructJunction; }
        public bool AutomaticRimSurfaceAdjustment { get; set; }
        public double CatchmentsArea { get; set; }
        public double CatchmentsRunoffCoefficient { get; set; }
        public double CatchmentsTimeOfConcentration { get; set; }
        public List<ObjectId> ConnectedPipes { get; set; } = new();
        public int ConnectedPipesCount => ConnectedPipes.Count;
        public string ControlSumpBy { get; set; }
        public Point3d EndPoint => Location;
        public double EnergyGradeLine { get; set; }
        public List<ObjectId> ConnectedPressurePipeIds { get; set; } = new();
        public ObjectIdCollection GetConnectedPressurePipeIds() => new(ConnectedPressurePipeIds);
        public double HydraulicGradeLine { get; set; }
        public double KnownCapacity { get; set; }
        public Point3d Location { get; set; }
        public string Material { get; set; } = "";
        public double Offset { get; set; }
        public double PipeLowestBottomDepth { get; set; }
        public double PipeUpperTopDepth { get; set; }
        public double Rotation { get; set; }
        public Point3d StartPoint => Location;
        public double Station { get; set; }
        public string StructureType { get; set; } = "";
        public double SumpDepth { get; set; }
        public double SumpElevation { get; set; }
        public double SurfaceAdjustmentValue { get; set; }
        public double SurfaceElevationAtInsertionPoint { get; set; }
        public ObjectId get_ConnectedPipe(int index) => ConnectedPipes[index];
    }

    public class Subassembly : Entity
    {
        public ObjectId AssemblyId { get; set; }
        public bool AttachedToOffsetAssembly { get; set; }
        public string CodeSetStyleName { get; set; }
        public bool DefaultLoopInLayoutMode { get; set; }
        public double DefaultLoopOffsetInLayoutMode { get; set; }
        public string GeometryGenerateMode { get; set; } = "";
        public bool HasParentAssembly { get; set; }
        public bool HasSide { get; set; }
        public bool IsDynamic { get; set; }
        public bool IsFromSubassemblyComposer { get; set; }
        public List<object> Links { get; set; } = new();
        public string MacroOrClassName { get; set; } = "";
        public string OffsetAssemblyName { get; set; } = "";
        public Point2d OffsetToAssembly { get; set; }
        public Point2d OffsetToParentAssembly { get; set; }
        public Point3d Origin { get; set; }
        public int PointIndexHookTo { get; set; }
        public List<object> Points { get; set; } = new();
        public string ProjectOrAssemblyName { get; set; } = "";
        public List<object> Shapes { get; set; } = new();
        public string? Side { get; set; }
        public string Status { get; set; } = "";
        public ObjectId SubassemblyHookTo { get; set; }
    }

    public class SubassemblyTargetInfo
    {
        public string AssemblyGroupName { get; set; }
        public string DisplayName { get; set; }
        public string LogicalName { get; set; }
        public string SubassemblyName { get; set; }
        public ObjectIdCollection TargetIds { get; set; } = new();
        public string TargetToOption { get; set; } = "";
        public string TargetType { get; set; } = "";
        public bool UseSameSideTarget { get; set; }
    }

    public class SurfaceOperationAddBoundary : SurfaceOperation
    {
        public string BoundaryType { get; set; } = "";
        public int Count { get; set; }
        public bool IsTrimmed { get; set; }
        public double MidOrdinateDistance { get; set; }
        public string Name { get; set; }
    }

    public class SurfaceOperationAddBreakline : SurfaceOperation
    {
        public string BreaklineType { get; set; } = "";
        public int Count { get; set; }
        public string Description { get; set; }
        public double MaximumDistance { get; set; }
        public double MidOrdinateDistance { get; set; }
        public double WeedingAngle { get; set; }
        public double WeedingDistance { get; set; }
    }

    public class SurfaceOperationAddBreaklineFromFile : SurfaceOperation
    {
        public string BreaklineFileName { get; set; } = "";
        public string Description { get; set; }
    }

    public class SurfaceOperationAddContour : SurfaceOperation
    {
        public string Description { get; set; }
        public double MaximumDistance { get; set; }
        public double MidOrdinateDistance { get; set; }
        public string Summary { get; set; } = "";
        public double WeedingAngle { get; set; }
        public double WeedingDistance { get; set; }
    }

    public class SurfaceOperationAddDEMFile : SurfaceOperation
    {
        public string CoordinateSystemCode { get; set; } = "";
        public double CustomeNullElevation { get; set; }
        public string DEMFileName { get; set; } = "";
        public long FileSize { get; set; }
        public bool UseCustomNullElevation { get; set; }
    }

    public class SurfaceOperationAddDrawingObject : SurfaceOperation
    {
        public string Description { get; set; }
        public bool MaintainEdge { get; set; }
        public string ObjectType { get; set; } = "";
    }

    public class SurfaceOperationAddGridPoint : SurfaceOperation
    {
        public double Elevation { get; set; }
        public GridLocation Location { get; set; }
    }

    public class SurfaceOperationAddImxFile : SurfaceOperation
    {
        public bool DoCoordinateConversion { get; set; }
        public long FileSize { get; set; }
        public string GitHash { get; set; } = "";
        public string ImxFileName { get; set; } = "";
        public string Query { get; set; } = "";
        public string SurfaceName { get; set; } = "";
    }

    public class SurfaceOperationAddLine : SurfaceOperation
    {
        public Point2d EndLocation { get; set; }
        public Point2d StartLocation { get; set; }
    }

    public class SurfaceOperationAddPointFile : SurfaceOperation
    {
        public PointFileFormat? FileFormat { get; set; }
        public string PointFileName { get; set; } = "";
        public bool ShouldExpandCoordinateData { get; set; }
        public bool ShouldTransformPointCoordinates { get; set; }
        public bool UseAdjustedElevation { get; set; }
    }

    public class SurfaceOperationAddPointGroup : SurfaceOperation
    {
        public ObjectId PointGroupId { get; set; }
    }

    public class SurfaceOperationAddSurveyQuery : SurfaceOperation
    {
        public string Description { get; set; }
        public string ProjectGuid { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public string QueryGuid { get; set; } = "";
        public string QueryName { get; set; } = "";
        public string SurveyQueryType { get; set; } = "";
    }

    public class SurfaceOperationAddTinFile : SurfaceOperation
    {
        public long FileSize { get; set; }
        public string TinFileName { get; set; } = "";
    }

    public class SurfaceOperationAddTinMultipleVertices : SurfaceOperation
    {
        public List<Point3d> Locations { get; set; } = new();
    }

    public class SurfaceOperationAddTinVertex : SurfaceOperation
    {
        public Point3d Location { get; set; }
    }

    public class SurfaceOperationAddXmlFile : SurfaceOperation
    {
        public string XmlFileName { get; set; } = "";
    }

    public class SurfaceOperationCreateByCropping : SurfaceOperation
    {
        public Point3dCollection CroppedBoundary { get; set; } = new();
        public string SourceFileName { get; set; } = "";
    }

    public class SurfaceOperationCreatedFromCorridor : SurfaceOperation
    {
        public ObjectId CorridorId { get; set; }
        public string CorridorSurfaceName { get; set; } = "";
    }

    public class SurfaceOperationDeleteGridPoint : SurfaceOperation
    {
        public GridLocation Location { get; set; }
    }

    public class SurfaceOperationDeleteLine : SurfaceOperation
    {
        public Point2d MidLocation { get; set; }
    }

    public class SurfaceOperationDeleteMultipleGridPoints : SurfaceOperation
    {
        public List<GridLocation> Locations { get; set; } = new();
    }

    public class SurfaceOperationDeleteMultipleLines : SurfaceOperation
    {
        public List<Point2d> MidLocations { get; set; } = new();
    }

    public class SurfaceOperationDeleteMultipleTinVertices : SurfaceOperation
    {
        public List<Point2d> Locations { get; set; } = new();
    }

    public class SurfaceOperationDeleteTinVertex : SurfaceOperation
    {
        public Point2d Location { get; set; }
    }

    public class SurfaceOperationMinimizeFlatAreas : SurfaceOperation
    {
        public int CountOfAddedPoints { get; set; }
        public int CountOfRemovedPoints { get; set; }
        public MinimizeFlatAreaOptions MinimizeFlatAreaOptions { get; set; } = new();
    }

    public class SurfaceOperationModifyGridPointElevation : SurfaceOperation
    {
        public GridLocation Location { get; set; }
        public double NewElevation { get; set; }
    }

    public class SurfaceOperationModifyMultipleGridPointsElevation : SurfaceOperation
    {
        public double Elevation { get; set; }
        public bool IsDeltaElevation { get; set; }
        public List<GridLocation> Locations { get; set; } = new();
    }

    public class SurfaceOperationModifyMultipleTinVerticesElevation : SurfaceOperation
    {
        public double Elevation { get; set; }
        public bool IsDeltaElevation { get; set; }
        public List<Point2d> Locations { get; set; } = new();
    }

    public class SurfaceOperationModifyTinVertexElevation : SurfaceOperation
    {
        public Point2d Location { get; set; }
        public double NewElevation { get; set; }
    }

    public class SurfaceOperationMoveTinVertex : SurfaceOperation
    {
        public Point2d NewLocation { get; set; }
        public Point2d OriginalLocation { get; set; }
    }

    public class SurfaceOperationPasteSurface : SurfaceOperation
    {
        public ObjectId SurfaceId { get; set; }
    }

    public class SurfaceOperationRaise : SurfaceOperation
    {
        public double DeltaElevation { get; set; }
    }

    public class SurfaceOperationSimplify : SurfaceOperation
    {
        public int CountOfRemovedPoints { get; set; }
        public SimplifyOptions? SimplifyOptions { get; set; }
    }

    public class SurfaceOperationSmooth : SurfaceOperation
    {
        public List<Point3d> OutPutPoints { get; set; } = new();
        public string SurfaceSmoothMethod { get; set; } = "";
    }

    public class SurfaceOperationSwapEdge : SurfaceOperation
    {
        public Point2d MidLocation { get; set; }
    }

    public class SurfaceOperationTransformBy : SurfaceOperation
    {
        public Matrix3d TransformMatrix { get; set; }
        public string TransformType { get; set; } = "";
    }

    public class SurveyFigure : Entity
    {
        public double Area { get; set; }
    }

    public class Turnout : Entity
    {
        public bool AutomaticUpdate { get; set; }
        public ObjectId CatalogId { get; set; }
        public static ObjectIdCollection GetAllTurnoutIds(Database db) => CivilDb.Ids<Turnout>(db);
        public ObjectId MainAlignmentId { get; set; }
        public ObjectId MainProfileId { get; set; }
        public string TurnoutDirection { get; set; } = "";
        public string TurnoutModelName { get; set; }
        public string TurnoutOwnSide { get; set; } = "";
        public string TurnoutSide { get; set; } = "";
        public string TurnoutTypeName { get; set; }
    }

    public class UndergroundStorage : StormWaterControl
    {
        public double BottomInfiltrationRate { get; set; }
        public Point2dCollection BoundaryPoints { get; set; } = new();
        public double Freeboard { get; set; }
        public StageDesignCollection StageDesign { get; set; } = new();
        public StageDesignCollection GetStageDesign() => StageDesign;
        public string InfiltrationType { get; set; } = "";
        public double InitialDepth { get; set; }
        public string PerimeterType { get; set; } = "";
        public double Porosity { get; set; }
        public double TravelTimeLength { get; set; }
        public double VelocityRoughness { get; set; }
        public string VelocityType { get; set; } = "";
    }

    public class Grading : Entity
    {
    }

    public class SurveyNetworkEntity : Entity
    {
    }

    public class TurnoutCatalog : Entity
    {
    }

    public class TurnoutCatalogManager
    {
        private readonly Database _db;
        private TurnoutCatalogManager(Database db) => _db = db;
        public static TurnoutCatalogManager GetTurnoutCatalogManager(Database db) => new(db);
        public ObjectIdCollection GetAllCatalogIds() => CivilDb.Ids<TurnoutCatalog>(_db);
    }

    public class AlignmentLabelGroup : LabelGroup
    {
    }

    public class BridgeDeck : BridgeStructure
    {
    }
}
