// Stand-in for the CAD host's drawing entities (Autodesk.AutoCAD.DatabaseServices): the class
// chain the plug-in walks (Line : Curve : Entity : DBObject), stored properties as plain data and
// derived values (lengths, areas, extents) computed from them.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Each entity's extents here are only the box around the few points it lists, built up one
    /// point at a time with Extents3d.Grow, rather than AutoCAD's own computation from the exact
    /// geometry.
    /// </summary>
    public enum LineWeight
    {
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
        LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
        LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
        ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3,
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }

    public readonly struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; TransparencyMethod = TransparencyMethod.ByAlpha; }
        public Transparency(TransparencyMethod method) { Alpha = 255; TransparencyMethod = method; }
        public byte Alpha { get; }
        public TransparencyMethod TransparencyMethod { get; }
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
        public bool IsByBlock => TransparencyMethod == TransparencyMethod.ByBlock;
        public bool IsByAlpha => TransparencyMethod == TransparencyMethod.ByAlpha;
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        /// <summary>Returns the box grown to hold the point; an empty (default) box becomes the point.</summary>
        internal static Extents3d Grow(Extents3d? box, Point3d p) => box is not { } b ? new(p, p) :
            new(new(Math.Min(b.MinPoint.X, p.X), Math.Min(b.MinPoint.Y, p.Y), Math.Min(b.MinPoint.Z, p.Z)),
                new(Math.Max(b.MaxPoint.X, p.X), Math.Max(b.MaxPoint.Y, p.Y), Math.Max(b.MaxPoint.Z, p.Z)));

        /// <summary>Becomes the box around the eight transformed corners.</summary>
        public void TransformBy(Matrix3d transform)
        {
            Extents3d? box = null;
            foreach (double x in new[] { MinPoint.X, MaxPoint.X })
                foreach (double y in new[] { MinPoint.Y, MaxPoint.Y })
                    foreach (double z in new[] { MinPoint.Z, MaxPoint.Z })
                        box = Grow(box, new Point3d(x, y, z).TransformBy(transform));
            MinPoint = box!.Value.MinPoint;
            MaxPoint = box.Value.MaxPoint;
        }

        public void AddExtents(Extents3d other)
        {
            var grown = Grow(Grow(this, other.MinPoint), other.MaxPoint);
            MinPoint = grown.MinPoint;
            MaxPoint = grown.MaxPoint;
        }
    }

    public readonly struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public abstract class Entity : DBObject
    {
        [Persist] public ObjectId LayerId { get; set; }
        public string Layer { get => NameOf(LayerId); set => LayerId = Lookup("layer", value) is var id && !id.IsNull ? id : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, $"No layer named {value}"); }
        [Persist] public ObjectId LinetypeId { get; set; }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; } = new(TransparencyMethod.ByLayer);
        public bool Visible { get; set; } = true;
        public string PlotStyleName { get; set; } = "ByLayer";
        public ObjectId BlockId => OwnerId;

        /// <summary>Points whose bounding box is the entity's extents; none means the entity has no geometry.</summary>
        internal virtual IEnumerable<Point3d> ExtentPoints => [];

        public Extents3d GeometricExtents
        {
            get
            {
                Extents3d? box = null;
                foreach (var p in ExtentPoints) box = Extents3d.Grow(box, p);
                return box ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The entity has no extents.");
            }
        }

        public Extents3d? Bounds => ExtentPoints.Any() ? GeometricExtents : null;

        /// <summary>Breaks the entity into simpler entities: an entity whose stand-in keeps no simpler pieces adds none.</summary>
        public virtual void Explode(DBObjectCollection entitySet) { }
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
        public virtual bool Closed => false;
        public virtual double Area => 0;
    }

    public class Line : Curve
    {
        public double Thickness { get; set; }
        public Vector3d Delta => EndPoint - StartPoint;
        public double Length => Delta.Length;
        public double Angle { get { double a = Math.Atan2(Delta.Y, Delta.X); return a < 0 ? a + 2 * Math.PI : a; } }
        /// <summary>
        /// Thickness is left out of these extents, while AutoCAD's extents of a line with thickness
        /// include its extrusion.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints => [StartPoint, EndPoint];
    }

    public class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double Thickness { get; set; }
        public double Diameter => 2 * Radius;
        public double Circumference => 2 * Math.PI * Radius;
        public override double Area => Math.PI * Radius * Radius;
        public override bool Closed => true;
        public override Point3d StartPoint { get => Center + new Vector3d(Radius, 0, 0); set { } }
        public override Point3d EndPoint { get => StartPoint; set { } }
        internal override IEnumerable<Point3d> ExtentPoints => [Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0)];
    }

    public class Arc : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double Thickness { get; set; }
        public double TotalAngle { get { double a = EndAngle - StartAngle; return a < 0 ? a + 2 * Math.PI : a; } }
        public double Length => Radius * TotalAngle;
        public override Point3d StartPoint { get => At(StartAngle); set { } }
        public override Point3d EndPoint { get => At(EndAngle); set { } }
        private Point3d At(double angle) => Center + new Vector3d(Radius * Math.Cos(angle), Radius * Math.Sin(angle), 0);

        internal override IEnumerable<Point3d> ExtentPoints
        {
            get
            {
                yield return StartPoint;
                yield return EndPoint;
                // The quadrant points the arc passes through.
                for (int q = 0; q < 4; q++)
                {
                    double a = q * Math.PI / 2, from = StartAngle % (2 * Math.PI);
                    double rel = (a - from) % (2 * Math.PI);
                    if (rel < 0) rel += 2 * Math.PI;
                    if (rel <= TotalAngle) yield return At(a);
                }
            }
        }
    }

    /// <summary>
    /// Explode is not overridden, so exploding a polyline adds nothing here, unlike AutoCAD, which
    /// gives its lines and arcs.
    /// </summary>
    public class Polyline : Curve
    {
        [Persist] internal List<Point2d> Vertices { get; set; } = new();
        /// <summary>Each segment's bulge, the tangent of a quarter of its arc's angle (0 for a straight segment), by start vertex.</summary>
        [Persist] internal List<double> Bulges { get; set; } = new();
        public bool IsClosed { get; set; }
        public override bool Closed => IsClosed;
        public double Elevation { get; set; }
        public double ConstantWidth { get; set; }
        public int NumberOfVertices => Vertices.Count;
        private double BulgeAt(int index) => index < Bulges.Count ? Bulges[index] : 0;
        public bool HasBulges => Bulges.Take(Vertices.Count).Any(b => b != 0);
        public Point3d GetPoint3dAt(int index) => new(Vertices[index].X, Vertices[index].Y, Elevation);
        public override Point3d StartPoint { get => Vertices.Count > 0 ? GetPoint3dAt(0) : Point3d.Origin; set { } }
        public override Point3d EndPoint { get => Vertices.Count > 0 ? GetPoint3dAt(Vertices.Count - 1) : Point3d.Origin; set { } }

        private IEnumerable<(Point2d a, Point2d b, double bulge)> Segments =>
            Vertices.Zip(Vertices.Skip(1)).Select((s, i) => (s.First, s.Second, BulgeAt(i)))
                .Concat(IsClosed && Vertices.Count > 1 ? [(Vertices[^1], Vertices[0], BulgeAt(Vertices.Count - 1))] : []);

        private static double Chord((Point2d a, Point2d b, double bulge) s) => Math.Sqrt(Math.Pow(s.b.X - s.a.X, 2) + Math.Pow(s.b.Y - s.a.Y, 2));

        /// <summary>Straight segments by their chord; arc segments (angle 4 atan(bulge)) by their arc.</summary>
        public double Length => Segments.Sum(s =>
        {
            double angle = Math.Abs(4 * Math.Atan(s.bulge));
            return angle == 0 ? Chord(s) : angle * Chord(s) / (2 * Math.Sin(angle / 2));
        });

        /// <summary>Shoelace area of the closed outline, plus or minus the circular segment each arc adds.</summary>
        public override double Area => Math.Abs(Segments.Sum(s =>
        {
            double straight = (s.a.X * s.b.Y - s.b.X * s.a.Y) / 2, angle = Math.Abs(4 * Math.Atan(s.bulge));
            if (angle == 0) return straight;
            double r = Chord(s) / (2 * Math.Sin(angle / 2));
            return straight + Math.Sign(s.bulge) * r * r / 2 * (angle - Math.Sin(angle));
        }) + (IsClosed || Vertices.Count < 3 ? 0 : (Vertices[^1].X * Vertices[0].Y - Vertices[0].X * Vertices[^1].Y) / 2));

        /// <summary>
        /// Only the vertices bound the box, so an arc segment that bows out past them lies outside
        /// these extents, unlike AutoCAD's.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints => Vertices.Select((_, i) => GetPoint3dAt(i));
    }

    public class DBPoint : Entity
    {
        public Point3d Position { get; set; }
        public double Thickness { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints => [Position];
    }

    /// <summary>
    /// The estimated box ignores Rotation and the text style, unlike AutoCAD, which measures the
    /// text as it is drawn.
    /// </summary>
    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        [Persist] public ObjectId TextStyleId { get; set; }

        /// <summary>A plain estimate of the text box: each character as wide as 0.6 of the height.</summary>
        internal override IEnumerable<Point3d> ExtentPoints =>
            [Position, Position + new Vector3d(TextString.Length * Height * 0.6 * WidthFactor, Height, 0)];
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        /// <summary>
        /// Contents is returned as stored, formatting codes included, whereas AutoCAD's Text gives
        /// the contents with the formatting removed.
        /// </summary>
        public string Text => Contents;
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        [Persist] public ObjectId TextStyleId { get; set; }
        /// <summary>
        /// The box always runs right and down from Location by the width and the text height,
        /// ignoring Rotation and attachment, unlike AutoCAD's.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints =>
            [Location, Location + new Vector3d(Math.Max(Width, Contents.Length * TextHeight * 0.6), -TextHeight, 0)];
    }
}
