// Stand-in for the civil add-on's alignments, their geometry, design speeds, station equations, superelevation and cant, and the offset, connected and rail alignment data (Autodesk.Civil.DatabaseServices). Geometry entities are stored; lengths and end stations are computed from them.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public enum AlignmentType { Centerline, Offset, CurbReturn, Rail, Miscellaneous }

    public enum AlignmentSubEntityType { Line, Arc, Spiral }

    public class Alignment : Entity
    {
        public AlignmentType AlignmentType { get; set; }
        public string CreationMode { get; set; }
        public string SuperelevationType { get; set; }
        public string CriteriaFileName { get; set; }
        public ObjectId DesignCheckSetId { get; set; }
        public ObjectId SiteId { get; set; }
        public double StartingStation { get; set; }
        public Point2d ReferencePoint { get; set; }
        public double ReferencePointStation { get; set; }
        public double StationIndexIncrement { get; set; } = 20;
        public bool IsConnectedAlignment { get; set; }
        public bool IsOffsetAlignment { get; set; }
        public bool UseDesignCheckSet { get; set; }
        public bool UseDesignSpeed { get; set; }
        public bool UseDesignCriteriaFile { get; set; }
        private AlignmentEntityCollection _entities = new();
        /// <summary>The geometry in order; each entity starts at the station where the ones before it end.</summary>
        public AlignmentEntityCollection Entities { get { double s = StartingStation; foreach (var e in _entities) { e.StartStation = s; s += e.Length; } return _entities; } set => _entities = value; }
        public List<DesignSpeed> DesignSpeeds { get; set; } = new();
        public List<StationEquation> StationEquations { get; set; } = new();
        public List<SuperelevationCurve> SuperelevationCurves { get; set; } = new();
        public List<SuperelevationCriticalStation> SuperelevationCriticalStations { get; set; } = new();
        public List<CANTCurve> CANTCurves { get; set; } = new();
        public List<CANTCriticalStation> CANTCriticalStaitons { get; set; } = new();
        public OffsetAlignmentInfo? OffsetAlignmentInfo { get; set; }
        public ConnectedAlignmentInfo? ConnectedAlignmentInfo { get; set; }
        public RailAlignmentInfo? RailAlignmentInfo { get; set; }
        public bool IsSiteless => SiteId.IsNull;
        public double Length => Entities.Sum(e => e.Length);
        public double EndingStation => StartingStation + Length;
        public double EndingStationWithEquations => StationEquations.Count == 0 ? EndingStation : StationEquations[^1].StationAhead + (StartingStation + Length - StationEquations[^1].RawStationBack);
        public ObjectIdCollection GetProfileIds() => CivilDb.Ids<Profile>(Database, p => p.AlignmentId == ObjectId);
        public ObjectIdCollection GetProfileViewIds() => CivilDb.Ids<ProfileView>(Database, p => p.AlignmentId == ObjectId);
        public ObjectIdCollection GetSampleLineGroupIds() => CivilDb.Ids<SampleLineGroup>(Database, g => g.ParentAlignmentId == ObjectId);
        public ObjectIdCollection GetAlignmentLabelIds() => CivilDb.Ids<Label>(Database, l => l.FeatureId == ObjectId);
        public ObjectIdCollection GetAlignmentLabelGroupIds() => CivilDb.Ids<AlignmentLabelGroup>(Database, l => l.FeatureId == ObjectId);
        internal override IEnumerable<Point3d> ExtentPoints => Entities.SelectMany(e => e.Points).Select(p => new Point3d(p.X, p.Y, 0));
    }

    public class AlignmentEntityCollection : List<AlignmentEntity>
    {
    }

    public class AlignmentEntity
    {
        public virtual int SubEntityCount => 1;
        /// <summary>
        /// EntityType is a string here, built from the class name with "Alignment" removed
        /// (AlignmentArc gives "Arc"). In the add-on it is an AlignmentEntityType enum value.
        /// </summary>
        public virtual string EntityType => GetType().Name.Replace("Alignment", "");
        internal double StartStation { get; set; }
        public AlignmentSubEntity this[int index] { get { var sub = SubEntity(index); sub.StartStation = StartStation; sub.EndStation = StartStation + sub.Length; return sub; } }
        protected virtual AlignmentSubEntity SubEntity(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public virtual double Length => 0;
        internal virtual IEnumerable<Point2d> Points => [];
    }

    public class AlignmentLine : AlignmentEntity
    {
        public Point2d StartPoint { get; set; }
        public Point2d EndPoint { get; set; }
        public override double Length => Math.Sqrt(Math.Pow(EndPoint.X - StartPoint.X, 2) + Math.Pow(EndPoint.Y - StartPoint.Y, 2));
        protected override AlignmentSubEntity SubEntity(int index) => index == 0 ? new AlignmentSubEntityLine { StartPoint = StartPoint, EndPoint = EndPoint, Length = Length } : base.SubEntity(index);
        internal override IEnumerable<Point2d> Points => [StartPoint, EndPoint];
    }

    public class AlignmentArc : AlignmentEntity
    {
        public Point2d StartPoint { get; set; }
        public Point2d EndPoint { get; set; }
        public Point2d CenterPoint { get; set; }
        public bool Clockwise { get; set; }
        public double Radius => Math.Sqrt(Math.Pow(StartPoint.X - CenterPoint.X, 2) + Math.Pow(StartPoint.Y - CenterPoint.Y, 2));
        public override double Length { get { double a = Math.Atan2(EndPoint.Y - CenterPoint.Y, EndPoint.X - CenterPoint.X) - Math.Atan2(StartPoint.Y - CenterPoint.Y, StartPoint.X - CenterPoint.X); if (Clockwise) a = -a; if (a < 0) a += 2 * Math.PI; return Radius * a; } }
        protected override AlignmentSubEntity SubEntity(int index) => index == 0 ? new AlignmentSubEntityArc { StartPoint = StartPoint, EndPoint = EndPoint, Length = Length, Radius = Radius, Clockwise = Clockwise, CenterPoint = CenterPoint } : base.SubEntity(index);
        internal override IEnumerable<Point2d> Points => [StartPoint, EndPoint];
    }

    public class AlignmentSpiral : AlignmentEntity
    {
        public Point2d StartPoint { get; set; }
        public Point2d EndPoint { get; set; }
        public double SpiralLength { get; set; }
        public double A { get; set; }
        public string SpiralDefinition { get; set; } = "Clothoid";
        public override double Length => SpiralLength;
        protected override AlignmentSubEntity SubEntity(int index) => index == 0 ? new AlignmentSubEntitySpiral { StartPoint = StartPoint, EndPoint = EndPoint, Length = Length, A = A, SpiralDefinition = SpiralDefinition } : base.SubEntity(index);
        internal override IEnumerable<Point2d> Points => [StartPoint, EndPoint];
    }

    public class AlignmentSubEntity
    {
        public AlignmentSubEntityType SubEntityType => this switch { AlignmentSubEntityArc => AlignmentSubEntityType.Arc, AlignmentSubEntitySpiral => AlignmentSubEntityType.Spiral, _ => AlignmentSubEntityType.Line };
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        public double Length { get; set; }
        public Point2d StartPoint { get; set; }
        public Point2d EndPoint { get; set; }
    }

    public class AlignmentSubEntityLine : AlignmentSubEntity
    {
    }

    public class AlignmentSubEntityArc : AlignmentSubEntity
    {
        public double Radius { get; set; }
        public bool Clockwise { get; set; }
        public Point2d CenterPoint { get; set; }
    }

    public class AlignmentSubEntitySpiral : AlignmentSubEntity
    {
        public double A { get; set; }
        public string SpiralDefinition { get; set; } = "";
    }

    public class DesignSpeed
    {
        public int SpeedNumber { get; set; }
        public double Station { get; set; }
        public double Value { get; set; }
    }

    public class StationEquation
    {
        public string EquationType { get; set; } = "Increasing";
        public double RawStationBack { get; set; }
        public double StationBack { get; set; }
        public double StationAhead { get; set; }
    }

    public class SECurve
    {
        public List<object> CriticalStations { get; set; } = new();
        public string Name { get; set; } = "";
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        public double Length => EndStation - StartStation;
    }

    public class SuperelevationCurve : SECurve
    {
    }

    public class CANTCurve : SECurve
    {
    }

    public class SuperelevationCriticalStation
    {
        public double Station { get; set; }
        public string StationType { get; set; } = "";
        public string SuperelevationCurveName { get; set; } = "";
        public string TransitionDescription { get; set; } = "";
        public string TransitionRegionType { get; set; } = "";
    }

    public class CANTCriticalStation
    {
        public double Station { get; set; }
        public string StationType { get; set; } = "";
        public string CANTCurveName { get; set; } = "";
        public string TransitionDescription { get; set; } = "";
        public string TransitionRegionType { get; set; } = "";
        public double AppliedCANT { get; set; }
        public double CantDeficiency { get; set; }
        public double CantDeficiencyGradient { get; set; }
        public double CantDeficiencyVerticalSpeed { get; set; }
        public double CantGradient { get; set; }
        public double CantJerk { get; set; }
        public double CantRatio { get; set; }
        public double CurveRadius { get; set; }
        public double DesignSpeed { get; set; }
        public double EquilibriumCant { get; set; }
        public double EquilibriumCantGradient { get; set; }
        public double EquilibriumCantVerticalSpeed { get; set; }
        public double LateralAcceleration { get; set; }
        public double LeftRailElevationDifference { get; set; }
        public double RightRailElevationDifference { get; set; }
        public double VerticalSpeed { get; set; }
    }

    public class OffsetAlignmentInfo
    {
        public ObjectId ParentAlignmentId { get; set; }
        public double NominalOffset { get; set; }
        public string Side { get; set; } = "Left";
        public string LockMode { get; set; } = "";
        public string UpdateMode { get; set; } = "Dynamic";
        public bool LockToStartStation { get; set; }
        public bool LockToEndStation { get; set; }
        public List<object> Regions { get; set; } = new();
        public List<object> Transitions { get; set; } = new();
    }

    public class ConnectedAlignmentInfo
    {
        public ObjectId IncomingParentAlignmentId { get; set; }
        public ObjectId OutgoingParentAlignmentId { get; set; }
        public double ConnectionOverlapLengthIn { get; set; }
        public double ConnectionOverlapLengthOut { get; set; }
        public double OffsetIn { get; set; }
        public double OffsetOut { get; set; }
        public string CurveGroupType { get; set; } = "";
        public bool GreaterThan180 { get; set; }
        public string UpdateMode { get; set; } = "Dynamic";
    }

    public class RailAlignmentInfo
    {
        public double TrackWidth { get; set; }
    }
}
