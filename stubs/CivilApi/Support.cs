// Stand-in for small value classes of the civil add-on that the plug-in reads from civil objects (Autodesk.Civil.DatabaseServices): plain stored data.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SubassemblyTargetInfoCollection : List<SubassemblyTargetInfo>
    {
        public SubassemblyTargetInfoCollection(IEnumerable<SubassemblyTargetInfo> items) : base(items) { }
    }

    public class AppliedAssemblySetting
    {
        public bool AppliedAtHorizontalGeometryPoints { get; set; }
        public bool AppliedAtOffsetTargetGeometryPoints { get; set; }
        public bool AppliedAtProfileGeometryPoints { get; set; }
        public bool AppliedAtProfileHighLowPoints { get; set; }
        public bool AppliedAtSuperelevationCriticalPoints { get; set; }
        public bool AppliedAdjacentToOffsetTargetStartEnd { get; set; }
        public List<double> AdditionalAppliedAssemblies { get; set; } = new();
        public double FrequencyAlongTangents { get; set; } = 25;
        public double FrequencyAlongCurves { get; set; } = 25;
        public double FrequencyAlongSpirals { get; set; } = 25;
        public double FrequencyAlongTargetCurves { get; set; } = 25;
        public double FrequencyAlongProfileCurves { get; set; } = 25;
        public double MODAlongCurves { get; set; } = 1;
        public double MODAlongTargetCurves { get; set; } = 1;
        public string CorridorAlongCurvesOption { get; set; } = "IncrementOnly";
        public string TargetCurveOption { get; set; } = "AtIncrement";
    }

    public class PartDataField
    {
        public PartContextType Context { get; set; }
        public object? Value { get; set; }
    }

    public class OffsetProfileParameters
    {
        public ObjectId ParentAlignmentId { get; set; }
        public ObjectId ParentProfileId { get; set; }
    }

    public class BandItem
    {
        public string BandType { get; set; } = "";
        public ObjectId BandStyleId { get; set; }
        public bool ShowLabels { get; set; }
        public double Gap { get; set; }
        public ObjectId Section1Id { get; set; }
        public ObjectId Section2Id { get; set; }
        public ObjectId SampleLineId { get; set; }
    }

    public class BandSet
    {
        public List<BandItem> TopBandItems { get; set; } = new();
        public List<BandItem> BottomBandItems { get; set; } = new();
        public List<BandItem> GetTopBandItems() => TopBandItems;
        public List<BandItem> GetBottomBandItems() => BottomBandItems;
    }

    public class SectionViewGroup
    {
        public string Name { get; set; } = "";
    }

    public class ChannelDesignCrossSection
    {
        public string CrossSectionType { get; set; } = "";
    }

    public class SimplifyOptions
    {
        public string SimplifyMethod { get; set; } = "";
    }

    public class MinimizeFlatAreaOptions
    {
        public bool FillGaps { get; set; }
        public bool SwapEdges { get; set; }
        public bool AddPointsToEdges { get; set; }
        public bool AddPointsToTriangles { get; set; }
    }

    public class PointFileFormat
    {
        public string Name { get; set; } = "";
    }
}
