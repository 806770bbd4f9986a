// Stand-in for the CAD host's dimensions, leaders, tables, their styles and the definitions of
// attached files (Autodesk.AutoCAD.DatabaseServices), as plain stored data.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum RowType { UnknownRow = 0, DataRow = 1, TitleRow = 2, HeaderRow = 4 }
    public enum GridLineType { InvalidGridLine = 0, HorizontalTop = 1, HorizontalInside = 2, HorizontalBottom = 4, VerticalLeft = 8, VerticalInside = 16, VerticalRight = 32 }
    public enum GridLineStyle { Single = 1, Double = 2 }

    public class TableStyle : DBObject { }
    public class MLeaderStyle : DBObject { }
    public class MLeader : Entity { }
    public class Leader : Curve { }
    public class Table : BlockReference { }
    public abstract class Dimension : Entity { }
    public class RotatedDimension : Dimension { }
    public class AlignedDimension : Dimension { }
    public class RadialDimension : Dimension { }
    public class DiametricDimension : Dimension { }
    public class ArcDimension : Dimension { }
    public class RadialDimensionLarge : Dimension { }
    public class OrdinateDimension : Dimension { }
    public class Point3AngularDimension : Dimension { }
    public class LineAngularDimension2 : Dimension { }
    public class RasterImageDef : DBObject { }
    public abstract class UnderlayDefinition : DBObject { }
    public class PdfDefinition : UnderlayDefinition { }
    public class DwfDefinition : UnderlayDefinition { }
    public class DgnDefinition : UnderlayDefinition { }
    public class PointCloudDefEx : DBObject { }
    public class DataLink : DBObject { }
    public class Polyline3d : Curve { }
    public class Ellipse : Curve { }
    public class Spline : Curve { }
    public class Region : Entity { }
    public class Hatch : Entity { }
}

namespace Autodesk.AutoCAD.Runtime
{
    public enum DistanceUnitFormat { Current = 0, Scientific = 1, Decimal = 2, Engineering = 3, Architectural = 4, Fractional = 5 }
    public enum AngularUnitFormat { Current = -1, Degrees = 0, DegreesMinutesSeconds = 1, Grads = 2, Radians = 3, Surveyor = 4 }
}
