// Stand-in for the CAD host's dimensions, leaders, tables, their styles, the curves and areas
// beyond lines and arcs, and the definitions of attached files (Autodesk.AutoCAD.DatabaseServices),
// as plain stored data; derived values (lengths, areas, counts, extents) are computed from it.
using System.Collections;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum RowType { UnknownRow = 0, DataRow = 1, TitleRow = 2, HeaderRow = 4 }
    public enum GridLineType { InvalidGridLine = 0, HorizontalTop = 1, HorizontalInside = 2, HorizontalBottom = 4, VerticalLeft = 8, VerticalInside = 16, VerticalRight = 32 }
    public enum GridLineStyle { Single = 1, Double = 2 }
    public enum FlowDirection { TopToBottom = 0, BottomToTop = 1 }
    public enum CellAlignment { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }
    public enum TableCellType { UnknownCell = 0, TextCell = 1, BlockCell = 2, MultipleContentCell = 3 }
    [Flags] public enum FormatOption { FormatOptionNone = 0, ForEditing = 1, ForExpression = 2, UseMaximumPrecision = 4, IgnoreMtextFormat = 8 }
    public enum AnnotativeStates { NotApplicable = 0, True = 1, False = 2 }
    public enum LeaderType { InVisibleLeader = 0, StraightLeader = 1, SplineLeader = 2 }
    public enum AngleConstraint { DegreesAny = 0, Degrees015 = 1, Degrees030 = 2, Degrees045 = 3, Degrees060 = 4, Degrees090 = 6, DegreesHorz = 12 }
    public enum LeaderContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }
    public enum TextAngleType { InsertAngle = 0, HorizontalAngle = 1, AlwaysRightReadingAngle = 2 }
    public enum TextAttachmentDirection { AttachmentHorizontal = 0, AttachmentVertical = 1 }
    public enum LeaderDirectionType { UnknownLeader = 0, LeftLeader = 1, RightLeader = 2, TopLeader = 3, BottomLeader = 4 }
    public enum BlockConnectionType { ConnectExtents = 0, ConnectBase = 1 }
    public enum TextAttachmentType
    {
        AttachmentTopOfTop = 0, AttachmentMiddleOfTop = 1, AttachmentMiddle = 2, AttachmentMiddleOfBottom = 3,
        AttachmentBottomOfBottom = 4, AttachmentBottomLine = 5, AttachmentBottomOfTopLine = 6, AttachmentBottomOfTop = 7,
        AttachmentAllLine = 8, AttachmentCenter = 9, AttachmentLinedCenter = 10,
    }
    public enum Unit { None = 0, Millimeter = 2, Centimeter = 3, Meter = 4, Kilometer = 5, Inch = 6, Foot = 7, Mile = 8 }
    public enum HatchObjectType { HatchObject = 0, GradientObject = 1 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }
    public enum GradientPatternType { PreDefinedGradient = 0, UserDefinedGradient = 1 }

    /// <summary>One cell style of a table style; text style and linetypes by name, grid lines keyed by edge.</summary>
    internal sealed class TableCellStyle
    {
        public string Name { get; set; } = "";
        public string TextStyle { get; set; } = "Standard";
        public double TextHeight { get; set; } = 2.5;
        [JsonConverter(typeof(JsonStringEnumConverter))] public CellAlignment Alignment { get; set; } = CellAlignment.TopLeft;
        public Dictionary<GridLineType, TableGridLine> GridLines { get; set; } = new();
    }

    internal sealed class TableGridLine
    {
        public string Linetype { get; set; } = "ByBlock";
        [JsonConverter(typeof(JsonStringEnumConverter))] public GridLineStyle Style { get; set; } = GridLineStyle.Single;
        [JsonConverter(typeof(JsonStringEnumConverter))] public LineWeight Weight { get; set; } = LineWeight.ByBlock;
    }

    public class TableStyle : DBObject
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public FlowDirection FlowDirection { get; set; }
        public bool IsTitleSuppressed { get; set; }
        public bool IsHeaderSuppressed { get; set; }
        [Persist] internal List<TableCellStyle> Styles { get; set; } =
            [new() { Name = "_TITLE", Alignment = CellAlignment.MiddleCenter }, new() { Name = "_HEADER", Alignment = CellAlignment.MiddleCenter }, new() { Name = "_DATA" }];

        internal static string StyleName(RowType rowType) => rowType switch
        {
            RowType.TitleRow => "_TITLE",
            RowType.HeaderRow => "_HEADER",
            RowType.DataRow => "_DATA",
            _ => "",
        };

        private TableCellStyle Style(string cellStyle) =>
            Styles.FirstOrDefault(s => s.Name == cellStyle) ?? throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, $"No cell style {cellStyle}");

        private TableGridLine Grid(GridLineType type, string cellStyle) =>
            Style(cellStyle).GridLines.TryGetValue(type, out var g) ? g : new TableGridLine();

        public string[] CellStyles => Styles.Select(s => s.Name).ToArray();
        public ObjectId TextStyleId => TextStyle("_DATA");
        public ObjectId TextStyle(string cellStyle) => Lookup("textstyle", Style(cellStyle).TextStyle);
        public double TextHeight(string cellStyle) => Style(cellStyle).TextHeight;
        public CellAlignment Alignment(RowType rowType) => Style(StyleName(rowType)).Alignment;
        public ObjectId GridLinetype(GridLineType type, string cellStyle) => Lookup("linetype", Grid(type, cellStyle).Linetype);
        public ObjectId GridLineLinetype(GridLineType type, RowType rowType) => GridLinetype(type, StyleName(rowType));
        public GridLineStyle GridLineStyle(GridLineType type, string cellStyle) => Grid(type, cellStyle).Style;
        public LineWeight GridLineWeight(GridLineType type, RowType rowType) => Grid(type, StyleName(rowType)).Weight;
    }

    public class MLeaderStyle : DBObject
    {
        public string Name { get; set; } = "";
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public Color LeaderLineColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public ObjectId LeaderLineTypeId { get; set; }
        public LineWeight LeaderLineWeight { get; set; } = LineWeight.ByBlock;
        public ObjectId ArrowSymbolId { get; set; }
        public double ArrowSize { get; set; } = 4;
        public double BreakSize { get; set; } = 3.75;
        public int MaxLeaderSegmentsPoints { get; set; } = 2;
        public AngleConstraint FirstSegmentAngleConstraint { get; set; }
        public AngleConstraint SecondSegmentAngleConstraint { get; set; }
        public bool EnableLanding { get; set; } = true;
        public LeaderContentType ContentType { get; set; } = LeaderContentType.MTextContent;
        public string DefaultMText { get; set; } = "";
        public ObjectId TextStyleId { get; set; }
        public TextAngleType TextAngleType { get; set; } = TextAngleType.HorizontalAngle;
        public Color TextColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public double TextHeight { get; set; } = 4;
        public bool TextAlignAlwaysLeft { get; set; }
        public bool EnableFrameText { get; set; }
        public TextAttachmentDirection TextAttachmentDirection { get; set; }
        [Persist] internal TextAttachmentType LeftAttachment { get; set; } = TextAttachmentType.AttachmentMiddleOfTop;
        [Persist] internal TextAttachmentType RightAttachment { get; set; } = TextAttachmentType.AttachmentMiddleOfTop;
        [Persist] internal TextAttachmentType TopAttachment { get; set; } = TextAttachmentType.AttachmentCenter;
        [Persist] internal TextAttachmentType BottomAttachment { get; set; } = TextAttachmentType.AttachmentCenter;
        public TextAttachmentType GetTextAttachmentType(LeaderDirectionType direction) =>
            MLeader.Attachment(direction, LeftAttachment, RightAttachment, TopAttachment, BottomAttachment);
        public double LandingGap { get; set; } = 2;
        public bool ExtendLeaderToText { get; set; } = true;
        public ObjectId BlockId { get; set; }
        public BlockConnectionType BlockConnectionType { get; set; }
        public Color BlockColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public double BlockScale { get; set; } = 1;
    }

    public class MLeader : Entity
    {
        public LeaderContentType ContentType { get; set; } = LeaderContentType.MTextContent;
        public ObjectId MLeaderStyle { get; set; }
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public Color LeaderLineColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public ObjectId LeaderLineTypeId { get; set; }
        public LineWeight LeaderLineWeight { get; set; } = LineWeight.ByBlock;
        public ObjectId ArrowSymbolId { get; set; }
        public double ArrowSize { get; set; } = 4;
        public bool EnableLanding { get; set; } = true;
        public ObjectId TextStyleId { get; set; }
        public TextAngleType TextAngleType { get; set; } = TextAngleType.HorizontalAngle;
        public Color TextColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public double TextHeight { get; set; } = 4;
        public TextAttachmentDirection TextAttachmentDirection { get; set; }
        [Persist] internal TextAttachmentType LeftAttachment { get; set; } = TextAttachmentType.AttachmentMiddleOfTop;
        [Persist] internal TextAttachmentType RightAttachment { get; set; } = TextAttachmentType.AttachmentMiddleOfTop;
        [Persist] internal TextAttachmentType TopAttachment { get; set; } = TextAttachmentType.AttachmentCenter;
        [Persist] internal TextAttachmentType BottomAttachment { get; set; } = TextAttachmentType.AttachmentCenter;
        public TextAttachmentType GetTextAttachmentType(LeaderDirectionType direction) =>
            Attachment(direction, LeftAttachment, RightAttachment, TopAttachment, BottomAttachment);
        public double LandingGap { get; set; } = 2;
        public ObjectId BlockContentId { get; set; }
        public BlockConnectionType BlockConnectionType { get; set; }
        public Color BlockColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public double BlockScale { get; set; } = 1;
        public double BlockRotation { get; set; }
        public Point3d BlockPosition { get; set; }
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;

        /// <summary>The leader line's vertices, arrowhead first; the text sits at TextLocation.</summary>
        [Persist] internal List<Point3d> LeaderVertices { get; set; } = new();
        [Persist] internal string MTextContents { get; set; } = "";
        [Persist] internal Point3d TextLocation { get; set; }

        /// <summary>A copy of the text content, as the host hands out; null when the content is not text.</summary>
        public MText? MText => ContentType != LeaderContentType.MTextContent ? null :
            new MText { Contents = MTextContents, Location = TextLocation, TextHeight = TextHeight, TextStyleId = TextStyleId };

        internal static TextAttachmentType Attachment(LeaderDirectionType direction, TextAttachmentType left, TextAttachmentType right, TextAttachmentType top, TextAttachmentType bottom) => direction switch
        {
            LeaderDirectionType.LeftLeader => left,
            LeaderDirectionType.RightLeader => right,
            LeaderDirectionType.TopLeader => top,
            LeaderDirectionType.BottomLeader => bottom,
            _ => throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, $"No attachment for {direction}"),
        };

        internal override IEnumerable<Point3d> ExtentPoints =>
            LeaderVertices.Concat(ContentType switch
            {
                LeaderContentType.MTextContent => MText!.ExtentPoints,
                LeaderContentType.BlockContent => [BlockPosition],
                _ => [],
            });
    }

    public class Leader : Curve
    {
        [Persist] internal List<Point3d> Vertices { get; set; } = new();
        public int NumVertices => Vertices.Count;
        public bool HasArrowHead { get; set; } = true;
        public bool HasHookLine { get; set; }
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
        public ObjectId DimensionStyle { get; set; }
        public ObjectId EdgeStyleId { get; set; }
        public ObjectId FaceStyleId { get; set; }
        public ObjectId VisualStyleId { get; set; }
        public ObjectId TextStyleId { get; set; }
        public override Point3d StartPoint { get => Vertices.Count > 0 ? Vertices[0] : Point3d.Origin; set { } }
        public override Point3d EndPoint { get => Vertices.Count > 0 ? Vertices[^1] : Point3d.Origin; set { } }
        internal override IEnumerable<Point3d> ExtentPoints => Vertices;
    }

    /// <summary>The content of one table cell; unset values come from the table style's cell style for its row.</summary>
    internal sealed class TableCellData
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public string Text { get; set; } = "";
        [JsonConverter(typeof(JsonStringEnumConverter))] public TableCellType Type { get; set; } = TableCellType.TextCell;
        public double? TextHeight { get; set; }
        public string? TextStyle { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))] public CellAlignment? Alignment { get; set; }
        public string BackgroundColor { get; set; } = "BYBLOCK";
    }

    public class Table : BlockReference
    {
        public ObjectId TableStyle { get; set; }
        [Persist] internal List<double> RowHeights { get; set; } = new();
        [Persist] internal List<double> ColumnWidths { get; set; } = new();
        [Persist] internal List<TableCellData> CellData { get; set; } = new();

        public IReadOnlyList<Row> Rows => RowHeights.Select(h => new Row(h)).ToList();
        public IReadOnlyList<Column> Columns => ColumnWidths.Select(w => new Column(w)).ToList();
        public double Width => ColumnWidths.Sum();
        public double Height => RowHeights.Sum();
        public CellRange Cells => new(this);

        /// <summary>The table style's cell style for a row: title, then header (unless suppressed), then data.</summary>
        internal string CellStyleOf(int row)
        {
            var style = TableStyle.IsValid ? TableStyle.GetObject(OpenMode.ForRead) as TableStyle : null;
            int first = 0;
            if (style is null || !style.IsTitleSuppressed) { if (row == first) return "_TITLE"; first++; }
            if (style is null || !style.IsHeaderSuppressed) { if (row == first) return "_HEADER"; }
            return "_DATA";
        }

        /// <summary>The table grows down and to the right from its insertion point.</summary>
        internal override IEnumerable<Point3d> ExtentPoints => [Position, Position + new Vector3d(Width, -Height, 0)];
    }

    public sealed class Row
    {
        internal Row(double height) { Height = height; }
        public double Height { get; }
    }

    public sealed class Column
    {
        internal Column(double width) { Width = width; }
        public double Width { get; }
    }

    public sealed class CellRange
    {
        private readonly Table _table;
        internal CellRange(Table table) { _table = table; }

        public Cell this[int row, int column] =>
            row < 0 || row >= _table.RowHeights.Count || column < 0 || column >= _table.ColumnWidths.Count
                ? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, $"No cell ({row},{column})")
                : new Cell(_table, row, column);
    }

    public sealed class Cell
    {
        private readonly Table _table;
        private readonly TableCellData _data;
        private readonly string _cellStyle;

        internal Cell(Table table, int row, int column)
        {
            _table = table;
            _data = table.CellData.FirstOrDefault(c => c.Row == row && c.Column == column) ?? new TableCellData { Row = row, Column = column };
            _cellStyle = table.CellStyleOf(row);
        }

        private TableStyle? Style => _table.TableStyle.IsValid ? _table.TableStyle.GetObject(OpenMode.ForRead) as TableStyle : null;

        public TableCellType CellType => _data.Type;
        public string TextString => _data.Text;
        public Color BackgroundColor => DrawingFile.ParseColor(_data.BackgroundColor);
        public double TextHeight => _data.TextHeight ?? Style?.TextHeight(_cellStyle) ?? 0;
        public ObjectId TextStyleId => _data.TextStyle is { } name ? _table.Database.Lookup("textstyle", name) : Style?.TextStyle(_cellStyle) ?? ObjectId.Null;
        public CellAlignment Alignment => _data.Alignment ?? (Style is { } s ? StyleAlignment(s) : CellAlignment.TopLeft);

        private CellAlignment StyleAlignment(TableStyle s) => _cellStyle switch
        {
            "_TITLE" => s.Alignment(RowType.TitleRow),
            "_HEADER" => s.Alignment(RowType.HeaderRow),
            _ => s.Alignment(RowType.DataRow),
        };

        public string GetTextString(FormatOption option) =>
            option.HasFlag(FormatOption.IgnoreMtextFormat) ? MTextFormat.Strip(_data.Text) : _data.Text;
    }

    /// <summary>Removes the inline formatting codes of multiline text, keeping its characters.</summary>
    internal static class MTextFormat
    {
        internal static string Strip(string s)
        {
            s = s.Replace("\\P", "\n").Replace("\\~", " ").Replace("\\\\", "\u0001").Replace("\\{", "\u0002").Replace("\\}", "\u0003");
            s = Regex.Replace(s, @"\\[ACcFfHhQqTtWwp][^;]*;", "");
            s = Regex.Replace(s, @"\\S([^;]*)[\^/#]([^;]*);", "$1/$2");
            s = Regex.Replace(s, @"\\[LlOoKkNn]", "");
            return s.Replace("{", "").Replace("}", "").Replace('\u0001', '\\').Replace('\u0002', '{').Replace('\u0003', '}');
        }
    }

    public abstract class Dimension : Entity
    {
        public int Dimtmove { get; set; }
        public bool Dimtofl { get; set; }
        public double Dimtvp { get; set; }
        public int Dimaunit { get; set; }
        public char Dimdsep { get; set; } = '.';
        public ObjectId Dimldrblk { get; set; }
        public double Dimtsz { get; set; }
        public bool Dimalt { get; set; }
        public int Dimaltd { get; set; } = 2;
        public double Dimaltf { get; set; } = 25.4;
        public double Dimaltrnd { get; set; }
        public int Dimalttd { get; set; } = 2;
        public int Dimalttz { get; set; }
        public int Dimaltu { get; set; } = 2;
        public int Dimaltz { get; set; }
        public bool Dimtih { get; set; } = true;
        public bool Dimtoh { get; set; } = true;
        public bool Dimupt { get; set; }
        public bool Dimsd1 { get; set; }
        public bool Dimsd2 { get; set; }
        public bool Dimse1 { get; set; }
        public bool Dimse2 { get; set; }
        public bool Dimsoxd { get; set; }
        public double Dimfxlen { get; set; } = 1;
        public bool DimfxlenOn { get; set; }
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
    }

    public class RotatedDimension : Dimension
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public double Rotation { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => [XLine1Point, XLine2Point, DimLinePoint];
    }

    public class AlignedDimension : Dimension
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => [XLine1Point, XLine2Point, DimLinePoint];
    }

    public class RadialDimension : Dimension
    {
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => [Center, ChordPoint];
    }

    public class DiametricDimension : Dimension
    {
        public Point3d ChordPoint { get; set; }
        public Point3d FarChordPoint { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => [ChordPoint, FarChordPoint];
    }

    public class ArcDimension : Dimension
    {
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d ArcPoint { get; set; }
        public double ArcStartParam { get; set; }
        public double ArcEndParam { get; set; }
        public int ArcSymbolType { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => [XLine1Point, XLine2Point, ArcPoint];
    }

    public class RadialDimensionLarge : Dimension
    {
        public Point3d Center { get; set; }
        public Point3d ChordPoint { get; set; }
        public Point3d JogPoint { get; set; }
        public double JogAngle { get; set; } = Math.PI / 4;
        internal override IEnumerable<Point3d> ExtentPoints => [ChordPoint, JogPoint];
    }

    public class OrdinateDimension : Dimension
    {
        public Point3d Origin { get; set; }
        public Point3d DefiningPoint { get; set; }
        public Point3d LeaderEndPoint { get; set; }
        public bool UsingXAxis { get; set; } = true;
        public bool UsingYAxis { get => !UsingXAxis; set => UsingXAxis = !value; }
        internal override IEnumerable<Point3d> ExtentPoints => [DefiningPoint, LeaderEndPoint];
    }

    public class Point3AngularDimension : Dimension
    {
        public Point3d ArcPoint { get; set; }
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => [ArcPoint, CenterPoint, XLine1Point, XLine2Point];
    }

    public class LineAngularDimension2 : Dimension
    {
        public Point3d ArcPoint { get; set; }
        public Point3d XLine1Start { get; set; }
        public Point3d XLine1End { get; set; }
        public Point3d XLine2Start { get; set; }
        public Point3d XLine2End { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => [ArcPoint, XLine1Start, XLine1End, XLine2Start, XLine2End];
    }

    /// <summary>Where an attached file was found: the stored path when it exists, else nothing.</summary>
    internal static class AttachedFile
    {
        /// <summary>
        /// This stub checks only the stored path, and File.Exists resolves a relative path against
        /// the process's current directory. The host also looks for an attached file in other
        /// places, such as the folder of the drawing it is attached to, so a file the host finds
        /// can give "" here.
        /// </summary>
        internal static string Found(string path) => !string.IsNullOrEmpty(path) && File.Exists(path) ? Path.GetFullPath(path) : "";

        internal static ObjectId Dictionary(Database db, string key)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            return nod.Contains(key) ? nod.GetAt(key) : ObjectId.Null;
        }
    }

    public class RasterImageDef : DBObject
    {
        public static ObjectId GetImageDictionary(Database database) => AttachedFile.Dictionary(database, "ACAD_IMAGE_DICT");
        public string SourceFileName { get; set; } = "";
        public string ActiveFileName => AttachedFile.Found(SourceFileName);
        public bool IsLoaded { get; set; }
        /// <summary>The image's size in pixels.</summary>
        public Vector2d Size { get; set; }
        public Unit ResolutionUnits { get; set; }
        public Vector2d ResolutionMMPerPixel { get; set; } = new(1, 1);
    }

    public abstract class UnderlayDefinition : DBObject
    {
        public static string GetDictionaryKey(Type underlayDefinitionType) =>
            underlayDefinitionType == typeof(PdfDefinition) ? "ACAD_PDFDEFINITIONS" :
            underlayDefinitionType == typeof(DwfDefinition) ? "ACAD_DWFDEFINITIONS" :
            underlayDefinitionType == typeof(DgnDefinition) ? "ACAD_DGNDEFINITIONS" : "";

        public string SourceFileName { get; set; } = "";
        public string ActiveFileName => AttachedFile.Found(SourceFileName);
        /// <summary>The page, sheet or model of the file that the underlay shows.</summary>
        public string ItemName { get; set; } = "";
        public bool Loaded { get; set; }
    }

    public class PdfDefinition : UnderlayDefinition { }
    public class DwfDefinition : UnderlayDefinition { }
    public class DgnDefinition : UnderlayDefinition { }

    public class PointCloudDefEx : DBObject
    {
        public string SourceFileName { get; set; } = "";
        public string ActiveFileName => AttachedFile.Found(SourceFileName);
        public string FileType => Path.GetExtension(SourceFileName).TrimStart('.').ToUpperInvariant();
        public long totalPointsCount { get; set; }
        public int totalRegionsCount { get; set; }
        public int totalScansCount { get; set; }
        public int EntityCount { get; set; }
        public double defaultLength { get; set; }
        public double defaultWidth { get; set; }
        public double defaultHeight { get; set; }
    }

    public class DataLink : DBObject
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>The linked file, then optionally "!sheet!range".</summary>
        public string ConnectionString { get; set; } = "";
        public string DataAdapterId { get; set; } = "";
        public string ToolTip { get; set; } = "";
        public bool IsValid => File.Exists(ConnectionString.Split('!')[0]);
    }

    public class PolylineVertex3d : Entity
    {
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => [Position];
    }

    /// <summary>A 3D polyline; its vertices are PolylineVertex3d objects it owns, in handle order.</summary>
    public class Polyline3d : Curve, IEnumerable<ObjectId>
    {
        [Persist] internal bool IsClosed { get; set; }
        public override bool Closed => IsClosed;

        private List<Point3d> Points =>
            Database?.Objects.Values.OfType<PolylineVertex3d>().Where(v => v.OwnerId == ObjectId && !v.IsErased).Select(v => v.Position).ToList() ?? [];

        public double Length
        {
            get
            {
                var p = Points;
                double length = p.Zip(p.Skip(1)).Sum(s => s.First.DistanceTo(s.Second));
                return IsClosed && p.Count > 2 ? length + p[^1].DistanceTo(p[0]) : length;
            }
        }

        public override Point3d StartPoint { get => Points.FirstOrDefault(); set { } }
        public override Point3d EndPoint { get => Points.LastOrDefault(); set { } }
        internal override IEnumerable<Point3d> ExtentPoints => Points;

        public IEnumerator<ObjectId> GetEnumerator() =>
            Database.Objects.Values.OfType<PolylineVertex3d>().Where(v => v.OwnerId == ObjectId && !v.IsErased).Select(v => v.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An ellipse or elliptical arc; the angles are measured from the major axis.</summary>
    public class Ellipse : Curve
    {
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double RadiusRatio { get; set; } = 1;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; } = 2 * Math.PI;

        public Vector3d MinorAxis => Normal.GetNormal().CrossProduct(MajorAxis) * RadiusRatio;
        public double MajorRadius => MajorAxis.Length;
        public double MinorRadius => MajorRadius * RadiusRatio;
        private double Sweep { get { double s = (EndAngle - StartAngle) % (2 * Math.PI); return s <= 1e-12 ? s + 2 * Math.PI : s; } }
        public override bool Closed => Math.Abs(Sweep - 2 * Math.PI) < 1e-9;

        /// <summary>The parameter of the point seen from the center at the angle.</summary>
        private double Param(double angle) => Math.Atan2(Math.Sin(angle), RadiusRatio * Math.Cos(angle));
        private Point3d At(double param) => Center + MajorAxis * Math.Cos(param) + MinorAxis * Math.Sin(param);
        private double StartParam => Param(StartAngle);
        private double EndParam { get { double e = Param(EndAngle); while (e <= StartParam) e += 2 * Math.PI; return Closed ? StartParam + 2 * Math.PI : e; } }

        public override Point3d StartPoint { get => At(StartParam); set { } }
        public override Point3d EndPoint { get => At(EndParam); set { } }

        /// <summary>The whole ellipse, or the part of it cut off by the chord between the ends.</summary>
        public override double Area
        {
            get
            {
                double a = MajorRadius, b = MinorRadius, t1 = StartParam, t2 = EndParam;
                if (Closed) return Math.PI * a * b;
                double x1 = a * Math.Cos(t1), y1 = b * Math.Sin(t1), x2 = a * Math.Cos(t2), y2 = b * Math.Sin(t2);
                return a * b / 2 * (t2 - t1) - (x1 * y2 - x2 * y1) / 2;
            }
        }

        internal override IEnumerable<Point3d> ExtentPoints =>
            Enumerable.Range(0, 129).Select(i => At(StartParam + (EndParam - StartParam) * i / 128));
    }

    /// <summary>A spline by its control points (with weights) and, when drawn through them, its fit points.</summary>
    public class Spline : Curve
    {
        public int Degree { get; set; } = 3;
        [Persist] internal List<Point3d> ControlPoints { get; set; } = new();
        [Persist] internal List<double> Weights { get; set; } = new();
        [Persist] internal List<Point3d> FitPoints { get; set; } = new();

        public int NumControlPoints => ControlPoints.Count;
        public int NumFitPoints => FitPoints.Count;
        public Point3d GetControlPointAt(int index) => ControlPoints[index];
        public Point3d GetFitPointAt(int index) => FitPoints[index];
        public bool IsRational => Weights.Distinct().Count() > 1;
        private List<Point3d> Ends => FitPoints.Count > 0 ? FitPoints : ControlPoints;
        public override bool Closed => Ends.Count > 2 && Ends[0] == Ends[^1];
        public override Point3d StartPoint { get => Ends.FirstOrDefault(); set { } }
        public override Point3d EndPoint { get => Ends.LastOrDefault(); set { } }

        /// <summary>The curve lies within the hull of its control points.</summary>
        internal override IEnumerable<Point3d> ExtentPoints => ControlPoints.Concat(FitPoints);
    }

    /// <summary>A planar area bounded by one closed outline.</summary>
    public class Region : Entity
    {
        [Persist] internal List<Point3d> Outline { get; set; } = new();

        private IEnumerable<(Point3d a, Point3d b)> Edges => Outline.Zip(Outline.Skip(1).Append(Outline.FirstOrDefault()));

        /// <summary>Half the length of the summed edge cross products, which holds for an outline in any plane.</summary>
        public double Area
        {
            get
            {
                var sum = new Vector3d(0, 0, 0);
                foreach (var (a, b) in Edges) sum = sum + a.GetAsVector().CrossProduct(b.GetAsVector());
                return sum.Length / 2;
            }
        }

        public double Perimeter => Outline.Count < 2 ? 0 : Edges.Sum(e => e.a.DistanceTo(e.b));
        internal override IEnumerable<Point3d> ExtentPoints => Outline;
    }

    public class Hatch : Entity
    {
        public HatchObjectType HatchObjectType { get; set; }
        public bool Associative { get; set; }
        public double Elevation { get; set; }
        public string PatternName { get; set; } = "ANSI31";
        public HatchPatternType PatternType { get; set; } = HatchPatternType.PreDefined;
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public bool PatternDouble { get; set; }
        public double PatternSpace { get; set; } = 1;
        public HatchStyle HatchStyle { get; set; }
        public bool IsSolidFill => HatchObjectType == HatchObjectType.HatchObject && PatternName.Equals("SOLID", StringComparison.OrdinalIgnoreCase);
        public string GradientName { get; set; } = "";
        public GradientPatternType GradientType { get; set; }
        public double GradientAngle { get; set; }
        public bool GradientOneColorMode { get; set; }
        public double GradientShift { get; set; }

        /// <summary>The boundary loops, each a closed outline in the hatch's plane.</summary>
        [Persist] internal List<List<Point2d>> Loops { get; set; } = new();
        public int NumberOfLoops => Loops.Count;

        private static double LoopArea(List<Point2d> l) =>
            Math.Abs(l.Zip(l.Skip(1).Append(l.FirstOrDefault())).Sum(s => s.First.X * s.Second.Y - s.Second.X * s.First.Y)) / 2;

        private static bool Inside(Point2d p, List<Point2d> l)
        {
            bool inside = false;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                if ((l[i].Y > p.Y) != (l[j].Y > p.Y) && p.X < (l[j].X - l[i].X) * (p.Y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>Filled area by the even-odd rule: a loop inside an odd number of others is a hole.</summary>
        public double Area => Loops.Where(l => l.Count > 2).Sum(l =>
            (Loops.Count(o => o != l && o.Count > 2 && Inside(l[0], o)) % 2 == 0 ? 1 : -1) * LoopArea(l));

        internal override IEnumerable<Point3d> ExtentPoints => Loops.SelectMany(l => l).Select(p => new Point3d(p.X, p.Y, Elevation));
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public enum DistanceUnitFormat { Current = 0, Scientific = 1, Decimal = 2, Engineering = 3, Architectural = 4, Fractional = 5 }
    public enum AngularUnitFormat { Current = -1, Degrees = 0, DegreesMinutesSeconds = 1, Grads = 2, Radians = 3, Surveyor = 4 }
}
