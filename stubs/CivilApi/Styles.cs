// Stand-in for the civil add-on's styles (Autodesk.Civil.DatabaseServices.Styles): styles are
// objects stored in the drawing (a style's Kind names the collection it belongs to, e.g.
// "AlignmentStyles", and a label style's Category its place under the label styles, e.g.
// "AlignmentLabelStyles.CurveLabelStyles"); the collections are read from the drawing. A style's
// display styles (one per component of its display enum, by view) and embedded styles (e.g. a
// surface style's ContourStyle) are values stored inside it.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.Internal;
using CivilDBObject = Autodesk.Civil.DatabaseServices.DBObject;
using CivilDb = Autodesk.Civil.DatabaseServices.CivilDb;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    /// <summary>
    /// Keeps styles and label style components as drawing objects and reads every collection afresh
    /// from the drawing. StylesRoot and the label style roots build a new StyleCollection on each
    /// access, and its Count, indexers and enumeration each query all StyleBase objects and filter
    /// them by Kind or label Category, matching names without regard to case. CopyAsSibling refuses
    /// a name already in the same Kind, compared with case, then clones the style and adds the copy
    /// under the same owner. SurfaceStyle's Clone gives the copy its own contour and display
    /// styles. Reading a display style pads that view's list with defaults up to the component's
    /// value.
    /// </summary>
    public enum LabelStyleComponentType { Text = 1, Line = 2, Block = 3, Tick = 4, ReferenceText = 5, DirectionArrow = 6, TextForEach = 7 }

    public class StyleBase : CivilDBObject
    {
        [Persist] internal string Kind { get; set; } = "";
        public string CreatedBy { get; set; } = "";

        /// <summary>Copies the style under a new name into the same collection.</summary>
        public ObjectId CopyAsSibling(string newName)
        {
            if (CivilDb.All<StyleBase>(Database).Any(s => s.Kind == Kind && s.Name == newName))
                throw new ArgumentException($"A style named {newName} exists.");
            var copy = (StyleBase)Clone();
            copy.Name = newName;
            return Database.AddNew(copy, OwnerId);
        }
    }

    public class AlignmentStyle : StyleBase
    {
        public bool EnableRadiusSnap { get; set; }
        public double RadiusSnapValue { get; set; }
    }

    public class AssemblyStyle : StyleBase { }

    public class CorridorStyle : StyleBase { }

    public class ParcelStyle : StyleBase { }

    public class PipeStyle : StyleBase { }

    public class ProfileStyle : StyleBase { }

    public class StructureStyle : StyleBase { }

    public enum SurfaceDisplayStyleType { Points, Triangles, Boundary, MajorContour, MinorContour, UserContours, Directions, Elevations, Slopes, SlopeArrows, Watersheds }

    /// <summary>How one component of a style is drawn in one view.</summary>
    public class DisplayStyle
    {
        public bool Visible { get; set; } = true;
        public string Layer { get; set; } = "0";
        public Autodesk.AutoCAD.Colors.Color Color { get; set; } = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
        public string Linetype { get; set; } = "ByLayer";
        public LineWeight Lineweight { get; set; } = LineWeight.ByLayer;
        public double LinetypeScale { get; set; } = 1;
        public string PlotStyle { get; set; } = "ByLayer";
        internal object MemberwiseCopy() => MemberwiseClone();

        /// <summary>The display style of a component: its place in the list is the component's value; components not yet stored get the defaults.</summary>
        internal static DisplayStyle Of(List<DisplayStyle> view, Enum component)
        {
            int i = Convert.ToInt32(component);
            while (view.Count <= i) view.Add(new DisplayStyle());
            return view[i];
        }
    }

    /// <summary>The contour settings embedded in a surface style.</summary>
    public class ContourStyle
    {
        public double BaseElevation { get; set; }
        public double MajorInterval { get; set; } = 5;
        public double MinorInterval { get; set; } = 1;
        public bool SmoothContours { get; set; }
        internal object MemberwiseCopy() => MemberwiseClone();
    }

    public class SurfaceStyle : StyleBase
    {
        public ContourStyle ContourStyle { get; set; } = new();
        [Persist] internal List<DisplayStyle> PlanDisplayStyles { get; set; } = new();
        [Persist] internal List<DisplayStyle> ModelDisplayStyles { get; set; } = new();
        public DisplayStyle GetDisplayStylePlan(SurfaceDisplayStyleType component) => DisplayStyle.Of(PlanDisplayStyles, component);
        public DisplayStyle GetDisplayStyleModel(SurfaceDisplayStyleType component) => DisplayStyle.Of(ModelDisplayStyles, component);

        /// <summary>A copy has its own contour and display styles.</summary>
        public override AcDb.DBObject Clone()
        {
            var copy = (SurfaceStyle)base.Clone();
            copy.ContourStyle = (ContourStyle)ContourStyle.MemberwiseCopy();
            copy.PlanDisplayStyles = PlanDisplayStyles.Select(d => (DisplayStyle)d.MemberwiseCopy()).ToList();
            copy.ModelDisplayStyles = ModelDisplayStyles.Select(d => (DisplayStyle)d.MemberwiseCopy()).ToList();
            return copy;
        }
    }

    public class LabelStyleComponent : CivilDBObject
    {
        public ObjectId StyleId { get; set; }
        public LabelStyleComponentType ComponentType { get; set; }
        public bool Visible { get; set; } = true;
        public string Contents { get; set; } = "";
    }

    /// <summary>A component's general settings, as its property groups show them.</summary>
    public sealed class LabelStyleComponentGeneral
    {
        private readonly LabelStyleComponent _c;
        internal LabelStyleComponentGeneral(LabelStyleComponent c) { _c = c; }
        public Property<string> Name => new(() => _c.Name);
        public Property<bool> Visible => new(() => _c.Visible);
    }

    public sealed class LabelStyleTextComponentText
    {
        private readonly LabelStyleComponent _c;
        internal LabelStyleTextComponentText(LabelStyleComponent c) { _c = c; }
        public Property<string> Contents => new(() => _c.Contents);
    }

    public class LabelStyleTextComponent : LabelStyleComponent
    {
        public LabelStyleComponentGeneral General => new(this);
        public LabelStyleTextComponentText Text => new(this);
    }

    /// <summary>A wrapped style property value.</summary>
    public interface IProperty
    {
        object? Value { get; }
    }

    public sealed class Property<T> : IProperty
    {
        private readonly Func<T> _get;
        internal Property(Func<T> get) { _get = get; }
        /// <summary>
        /// Value is read-only here and calls the getter on each read, so it follows later changes
        /// to the style or component; in the civil add-on the Value of a Property can also be set,
        /// which is how label visibility, layer or text contents are changed.
        /// </summary>
        public T Value => _get();
        object? IProperty.Value => Value;
    }

    public sealed class LabelStyleLabelProperties
    {
        private readonly LabelStyle _s;
        internal LabelStyleLabelProperties(LabelStyle s) { _s = s; }
        public Property<bool> Visibility => new(() => _s.Visible);
        public Property<string> Layer => new(() => _s.Layer);
    }

    public sealed class LabelStyleProperties
    {
        private readonly LabelStyle _s;
        internal LabelStyleProperties(LabelStyle s) { _s = s; }
        public LabelStyleLabelProperties Label => new(_s);
    }

    public class LabelStyle : StyleBase
    {
        public string Category { get; set; } = "";
        public bool Visible { get; set; } = true;
        public string Layer { get; set; } = "0";
        public LabelStyleProperties Properties => new(this);
        /// <summary>A label style supports the kinds of component it holds in the drawing.</summary>
        public bool IsSupportedComponent(LabelStyleComponentType componentType) => GetComponents(componentType).Count > 0;
        public ObjectIdCollection GetComponents(LabelStyleComponentType componentType) =>
            CivilDb.Ids<LabelStyleComponent>(Database, c => c.StyleId == ObjectId && c.ComponentType == componentType);
    }

    /// <summary>The styles of one collection, read from the drawing; indexed by position or name.</summary>
    public class StyleCollection : IEnumerable<ObjectId>
    {
        private readonly AcDb.Database _db;
        private readonly Func<StyleBase, bool> _member;
        internal StyleCollection(AcDb.Database db, Func<StyleBase, bool> member) { _db = db; _member = member; }
        private List<ObjectId> Ids => CivilDb.All<StyleBase>(_db).Where(_member).Select(s => s.ObjectId).ToList();
        public int Count => Ids.Count;
        public ObjectId this[int index] => Ids[index];
        public ObjectId this[string name] => CivilDb.All<StyleBase>(_db).Where(_member).FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? throw new ArgumentException($"No style named {name}");
        public bool Contains(string name) => CivilDb.All<StyleBase>(_db).Where(_member).Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<ObjectId> GetEnumerator() => Ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LabelStyleCollection : StyleCollection
    {
        internal LabelStyleCollection(AcDb.Database db, string category) : base(db, s => s is LabelStyle l && l.Category == category) { }
    }

    public sealed class AlignmentLabelStylesRoot
    {
        private readonly AcDb.Database _db;
        internal AlignmentLabelStylesRoot(AcDb.Database db) { _db = db; }
        public LabelStyleCollection CurveLabelStyles => new(_db, "AlignmentLabelStyles.CurveLabelStyles");
        public LabelStyleCollection DesignSpeedLabelStyles => new(_db, "AlignmentLabelStyles.DesignSpeedLabelStyles");
        public LabelStyleCollection GeometryPointLabelStyles => new(_db, "AlignmentLabelStyles.GeometryPointLabelStyles");
        public LabelStyleCollection LineLabelStyles => new(_db, "AlignmentLabelStyles.LineLabelStyles");
        public LabelStyleCollection MajorStationLabelStyles => new(_db, "AlignmentLabelStyles.MajorStationLabelStyles");
        public LabelStyleCollection MinorStationLabelStyles => new(_db, "AlignmentLabelStyles.MinorStationLabelStyles");
        public LabelStyleCollection SpiralLabelStyles => new(_db, "AlignmentLabelStyles.SpiralLabelStyles");
        public LabelStyleCollection StationEquationLabelStyles => new(_db, "AlignmentLabelStyles.StationEquationLabelStyles");
        public LabelStyleCollection StationOffsetLabelStyles => new(_db, "AlignmentLabelStyles.StationOffsetLabelStyles");
        public LabelStyleCollection TangentIntersectionLabelStyles => new(_db, "AlignmentLabelStyles.TangentIntersectionLabelStyles");
    }

    public sealed class ParcelLabelStylesRoot
    {
        private readonly AcDb.Database _db;
        internal ParcelLabelStylesRoot(AcDb.Database db) { _db = db; }
        public LabelStyleCollection AreaLabelStyles => new(_db, "ParcelLabelStyles.AreaLabelStyles");
        public LabelStyleCollection CurveLabelStyles => new(_db, "ParcelLabelStyles.CurveLabelStyles");
        public LabelStyleCollection LineLabelStyles => new(_db, "ParcelLabelStyles.LineLabelStyles");
    }

    public sealed class PipeLabelStylesRoot
    {
        private readonly AcDb.Database _db;
        internal PipeLabelStylesRoot(AcDb.Database db) { _db = db; }
        public LabelStyleCollection CrossProfileLabelStyles => new(_db, "PipeLabelStyles.CrossProfileLabelStyles");
        public LabelStyleCollection CrossSectionLabelStyles => new(_db, "PipeLabelStyles.CrossSectionLabelStyles");
        public LabelStyleCollection PlanProfileLabelStyles => new(_db, "PipeLabelStyles.PlanProfileLabelStyles");
    }

    public sealed class ProfileLabelStylesRoot
    {
        private readonly AcDb.Database _db;
        internal ProfileLabelStylesRoot(AcDb.Database db) { _db = db; }
        public LabelStyleCollection CurveLabelStyles => new(_db, "ProfileLabelStyles.CurveLabelStyles");
        public LabelStyleCollection GradeBreakLabelStyles => new(_db, "ProfileLabelStyles.GradeBreakLabelStyles");
        public LabelStyleCollection HorizontalGeometryPointLabelStyles => new(_db, "ProfileLabelStyles.HorizontalGeometryPointLabelStyles");
        public LabelStyleCollection LineLabelStyles => new(_db, "ProfileLabelStyles.LineLabelStyles");
        public LabelStyleCollection MajorStationLabelStyles => new(_db, "ProfileLabelStyles.MajorStationLabelStyles");
        public LabelStyleCollection MinorStationLabelStyles => new(_db, "ProfileLabelStyles.MinorStationLabelStyles");
    }

    public sealed class StructureLabelStylesRoot
    {
        private readonly AcDb.Database _db;
        internal StructureLabelStylesRoot(AcDb.Database db) { _db = db; }
        public LabelStyleCollection LabelStyles => new(_db, "StructureLabelStyles.LabelStyles");
    }

    public sealed class SurfaceLabelStylesRoot
    {
        private readonly AcDb.Database _db;
        internal SurfaceLabelStylesRoot(AcDb.Database db) { _db = db; }
        public LabelStyleCollection ContourLabelStyles => new(_db, "SurfaceLabelStyles.ContourLabelStyles");
        public LabelStyleCollection SlopeLabelStyles => new(_db, "SurfaceLabelStyles.SlopeLabelStyles");
        public LabelStyleCollection SpotElevationLabelStyles => new(_db, "SurfaceLabelStyles.SpotElevationLabelStyles");
        public LabelStyleCollection WatershedLabelStyles => new(_db, "SurfaceLabelStyles.WatershedLabelStyles");
    }

    public sealed class LabelStylesRoot
    {
        private readonly AcDb.Database _db;
        internal LabelStylesRoot(AcDb.Database db) { _db = db; }
        public AlignmentLabelStylesRoot AlignmentLabelStyles => new(_db);
        public ParcelLabelStylesRoot ParcelLabelStyles => new(_db);
        public PipeLabelStylesRoot PipeLabelStyles => new(_db);
        public ProfileLabelStylesRoot ProfileLabelStyles => new(_db);
        public StructureLabelStylesRoot StructureLabelStyles => new(_db);
        public SurfaceLabelStylesRoot SurfaceLabelStyles => new(_db);
    }

    public sealed class StylesRoot
    {
        private readonly AcDb.Database _db;
        public StylesRoot(AcDb.Database db) { _db = db; }
        internal StyleCollection Of(string kind) => new(_db, s => s.Kind == kind);
        public StyleCollection AlignmentStyles => Of("AlignmentStyles");
        public StyleCollection AssemblyStyles => Of("AssemblyStyles");
        public StyleCollection BandStyles => Of("BandStyles");
        public StyleCollection BuildingSiteStyles => Of("BuildingSiteStyles");
        public StyleCollection CantViewStyles => Of("CantViewStyles");
        public StyleCollection CatchmentStyles => Of("CatchmentStyles");
        public StyleCollection CodeSetStyles => Of("CodeSetStyles");
        public StyleCollection CorridorStyles => Of("CorridorStyles");
        public StyleCollection FeatureLineStyles => Of("FeatureLineStyles");
        public StyleCollection GradingStyles => Of("GradingStyles");
        public StyleCollection InterferenceStyles => Of("InterferenceStyles");
        public StyleCollection IntersectionStyles => Of("IntersectionStyles");
        public StyleCollection LinkStyles => Of("LinkStyles");
        public StyleCollection MarkerStyles => Of("MarkerStyles");
        public StyleCollection MassHaulLineStyles => Of("MassHaulLineStyles");
        public StyleCollection MassHaulViewStyles => Of("MassHaulViewStyles");
        public StyleCollection MatchLineStyles => Of("MatchLineStyles");
        public StyleCollection ParcelStyles => Of("ParcelStyles");
        public StyleCollection PipeStyles => Of("PipeStyles");
        public StyleCollection PointCloudStyles => Of("PointCloudStyles");
        public StyleCollection PointStyles => Of("PointStyles");
        public StyleCollection ProfileStyles => Of("ProfileStyles");
        public StyleCollection ProfileViewStyles => Of("ProfileViewStyles");
        public StyleCollection ProjectionStyles => Of("ProjectionStyles");
        public StyleCollection SampleLineStyles => Of("SampleLineStyles");
        public StyleCollection SectionStyles => Of("SectionStyles");
        public StyleCollection SectionViewStyles => Of("SectionViewStyles");
        public StyleCollection ShapeStyles => Of("ShapeStyles");
        public StyleCollection SheetStyles => Of("SheetStyles");
        public StyleCollection SlopePatternStyles => Of("SlopePatternStyles");
        public StyleCollection StructureStyles => Of("StructureStyles");
        public StyleCollection SuperelevationViewStyles => Of("SuperelevationViewStyles");
        public StyleCollection SurfaceStyles => Of("SurfaceStyles");
        public StyleCollection SurveyFigureStyles => Of("SurveyFigureStyles");
        public StyleCollection SurveyNetworkStyles => Of("SurveyNetworkStyles");
        public StyleCollection TableStyles => Of("TableStyles");
        public StyleCollection ViewFrameStyles => Of("ViewFrameStyles");
        public LabelStylesRoot LabelStyles => new(_db);
    }

    public static class StylesRootPressurePipesExtension
    {
        public static StyleCollection GetPressurePipeStyles(StylesRoot root) => root.Of("PressurePipeStyles");
        public static StyleCollection GetPressureFittingStyles(StylesRoot root) => root.Of("PressureFittingStyles");
        public static StyleCollection GetPressureAppurtenanceStyles(StylesRoot root) => root.Of("PressureAppurtenanceStyles");
    }
}
