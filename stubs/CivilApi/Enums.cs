// Stand-in for the civil add-on's enumerations and surface interfaces the plug-in reads (Autodesk.Civil.DatabaseServices).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>
    /// Declares the civil add-on's profile, part, channel and part-context enumerations, and three
    /// interfaces through which a surface hands out its TIN, grid or terrain properties; none of it
    /// has any behaviour.
    /// </summary>
    public enum ProfileType { EG, FG, OffsetProfile, CurbReturnProfile, File, Corridor, QuickProfile }

    public enum ProfileEntityType { None, Tangent, Circular, ParabolaSymmetric, ParabolaAsymmetric }

    public enum PartType { Undefined, Pipe, StructInletOutlet, StructJunction, StructNull, Wire, Channel }

    public enum ChannelBaselineType { Alignment, Feature }

    public enum PartContextType { Undefined, APRON_BACK_THICKNESS, APRON_FRONT_THICKNESS, APRON_LENGTH, APRON_WIDTH, BARREL_HEIGHT, BARREL_PIPE_CLEARANCE, BOUNDING_SHAPE, CONE_HEIGHT, CONNECTION_TYPE, COVER, DIAMETER, FLOOR_THICKNESS, FLOW_ANALYSIS_DARCY_WEISBACH, FLOW_ANALYSIS_HAZEN_WILLIAMS, FLOW_ANALYSIS_MANNING, FRAME, FRAME_DIAMETER, FRAME_HEIGHT, FRAME_LENGTH, FRAME_WIDTH, GRATE, HEADWALL_BASE_THICKNESS, HEADWALL_BASE_WIDTH, HEADWALL_TOP_THICKNESS, HEADWALL_TOP_WIDTH, HEIGHT, HORIZONTAL_PIPE_CLEARANCE, INNER_DIAMETER, INNER_LENGTH, INNER_WIDTH, LENGTH, MATERIAL, MIN_CURVE_RADIUS, PIPE_INNER_DIAMETER, PIPE_INNER_HEIGHT, PIPE_INNER_WIDTH, RIM_TO_SUMP_HEIGHT, RISER_HEIGHT, SLAB_THICKNESS, SWEPT_SHAPE, VERTICAL_PIPE_CLEARANCE, WALL_THICKNESS, WIDTH, WING_BACK_HEIGHT, WING_FRONT_HEIGHT, WING_LENGTH, WING_THICKNESS }

    public enum PressurePartContextType { Undefined, Angle, BranchAngle1, BranchAngle2, Class, CoatingInside, CoatingOutside, CompatibleStandard, CoolingMethod, CurveRadius, CutLength, CutbackAngle, DiameterInside, DiameterNominal, DiameterOutside, Manufacturer, Material, MinFlexRadius, ModelName, OutCon1Dia, OutCon2Dia, OutCon3Dia, PowerRequirement, PrimingMethod, PrimingRequired, SDR, Schedule, Series, Size, StrengthClass, ThickClass, Thickness, ValveActuator, Version }

    public interface ITinSurface
    {
        public TinSurfaceProperties GetTinProperties();
    }

    public interface IGridSurface
    {
        public GridSurfaceProperties GetGridProperties();
    }

    public interface ITerrainSurface
    {
        public TerrainSurfaceProperties GetTerrainProperties();
    }
}
