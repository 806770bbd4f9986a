// Stand-in for the civil add-on's surfaces (Autodesk.Civil.DatabaseServices): a TIN surface stores its points and triangles (three point indexes each), a grid surface its spacing and elevations, a volume surface with no points of its own takes its elevations from its comparison surface less its base surface; the general, TIN, terrain and volume properties are computed from them.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class Surface : Entity
    {
        public bool AutoRebuild { get; set; }
        public bool HasSnapshot { get; set; }
        public bool IsOutOfDate { get; set; }
        public bool IsSnapshotOutOfDate { get; set; }
        public bool Lock { get; set; }
        public int RevisionNumber { get; set; }
        public string OriginationType { get; set; } = "Created";
        public SurfaceOperationCollection Operations { get; set; } = new();
        public List<Point3d> Points { get; set; } = new();
        public List<SurfaceAnalysisSlopeData> SlopeRanges { get; set; } = new();
        public virtual bool IsVolumeSurface => false;
        public SurfaceAnalysis Analysis => new(this);
        public void Rebuild() { IsOutOfDate = false; RevisionNumber++; }
        public GeneralSurfaceProperties GetGeneralProperties() => new(Points, RevisionNumber);
        internal override IEnumerable<Point3d> ExtentPoints => Points;
        /// <summary>The surface's triangles (three points each), from which its terrain and volume properties are computed.</summary>
        internal virtual IEnumerable<Point3d[]> Tris => [];
        /// <summary>Twice the signed plan area of the triangle o, a, b.</summary>
        private static double Cross(Point3d o, Point3d a, Point3d b) => (a.X - o.X) * (b.Y - o.Y) - (b.X - o.X) * (a.Y - o.Y);
        internal static double Area2d(Point3d[] t) => Math.Abs(Cross(t[0], t[1], t[2])) / 2;
        internal static double Area3d(Point3d[] t) => (t[1] - t[0]).CrossProduct(t[2] - t[0]).Length / 2;
        internal static double Slope(Point3d[] t) { var n = (t[1] - t[0]).CrossProduct(t[2] - t[0]); double h = Math.Sqrt(n.X * n.X + n.Y * n.Y); return n.Z == 0 ? double.PositiveInfinity : h / Math.Abs(n.Z); }
        /// <summary>The elevation at a point's plan position, from the triangle that holds it; null outside the surface.</summary>
        internal double? ElevationAt(Point3d p)
        {
            foreach (var t in Tris)
            {
                double d = Cross(t[0], t[1], t[2]);
                if (d == 0) continue;
                double u = Cross(t[0], p, t[2]) / d, v = Cross(t[0], t[1], p) / d;
                if (u >= -1e-9 && v >= -1e-9 && u + v <= 1 + 1e-9) return t[0].Z + u * (t[1].Z - t[0].Z) + v * (t[2].Z - t[0].Z);
            }
            return null;
        }
        public TerrainSurfaceProperties GetTerrainProperties() { var t = Tris.ToList(); double a2 = t.Sum(Area2d); return new() { SurfaceArea2D = a2, SurfaceArea3D = t.Sum(Area3d), MinimumGradeOrSlope = t.Count == 0 ? 0 : t.Min(Slope), MaximumGradeOrSlope = t.Count == 0 ? 0 : t.Max(Slope), MeanGradeOrSlope = a2 == 0 ? 0 : t.Sum(x => Slope(x) * Area2d(x)) / a2 }; }
    }

    public class SurfaceOperationCollection : List<SurfaceOperation>
    {
    }

    public class SurfaceOperation
    {
        public bool Enabled { get; set; } = true;
    }

    public class SurfaceAnalysisSlopeData
    {
        public SurfaceAnalysisSlopeData() { }
        public SurfaceAnalysisSlopeData(double minimumSlope, double maximumSlope, Autodesk.AutoCAD.Colors.Color scheme) { MinimumSlope = minimumSlope; MaximumSlope = maximumSlope; Scheme = scheme; }
        public double MinimumSlope { get; set; }
        public double MaximumSlope { get; set; }
        public Autodesk.AutoCAD.Colors.Color Scheme { get; set; }
    }

    public class SurfaceAnalysis
    {
        private readonly Surface _s;
        internal SurfaceAnalysis(Surface s) { _s = s; }
        public SurfaceAnalysisSlopeData[] GetSlopeData() => _s.SlopeRanges.ToArray();
        public void SetSlopeData(SurfaceAnalysisSlopeData[] data) { _s.SlopeRanges = data.ToList(); _s.IsOutOfDate = true; }
    }

    public class GeneralSurfaceProperties
    {
        internal GeneralSurfaceProperties(List<Point3d> p, int revision) { RevisionNumber = revision; NumberOfPoints = p.Count; if (p.Count == 0) return; MinimumCoordinateX = p.Min(q => q.X); MinimumCoordinateY = p.Min(q => q.Y); MaximumCoordinateX = p.Max(q => q.X); MaximumCoordinateY = p.Max(q => q.Y); MinimumElevation = p.Min(q => q.Z); MaximumElevation = p.Max(q => q.Z); MeanElevation = p.Average(q => q.Z); }
        public int RevisionNumber { get; }
        public int NumberOfPoints { get; }
        public double MinimumCoordinateX { get; }
        public double MinimumCoordinateY { get; }
        public double MaximumCoordinateX { get; }
        public double MaximumCoordinateY { get; }
        public double MinimumElevation { get; }
        public double MaximumElevation { get; }
        public double MeanElevation { get; }
    }

    public class TerrainSurfaceProperties
    {
        public double SurfaceArea2D { get; init; }
        public double SurfaceArea3D { get; init; }
        public double MinimumGradeOrSlope { get; init; }
        public double MaximumGradeOrSlope { get; init; }
        public double MeanGradeOrSlope { get; init; }
    }

    public class TinSurfaceProperties
    {
        public int NumberOfTriangles { get; init; }
        public double MinimumTriangleArea { get; init; }
        public double MaximumTriangleArea { get; init; }
        public double MinimumTriangleLength { get; init; }
        public double MaximumTriangleLength { get; init; }
    }

    public class GridSurfaceProperties
    {
        public double SpacingX { get; init; }
        public double SpacingY { get; init; }
        public double Orientation { get; init; }
    }

    public class VolumeSurfaceProperties
    {
        public ObjectId BaseSurface { get; init; }
        public ObjectId ComparisonSurface { get; init; }
        public double CutFactor { get; init; }
        public double FillFactor { get; init; }
        public double UnadjustedCutVolume { get; init; }
        public double UnadjustedFillVolume { get; init; }
        public double UnadjustedNetVolume => UnadjustedFillVolume - UnadjustedCutVolume;
        public double AdjustedCutVolume => UnadjustedCutVolume * CutFactor;
        public double AdjustedFillVolume => UnadjustedFillVolume * FillFactor;
        public double AdjustedNetVolume => AdjustedFillVolume - AdjustedCutVolume;
    }

    public class TinSurface : Surface, ITinSurface, ITerrainSurface
    {
        public List<int[]> Triangles { get; set; } = new();
        internal override IEnumerable<Point3d[]> Tris => Triangles.Select(t => new[] { Points[t[0]], Points[t[1]], Points[t[2]] });
        public TinSurfaceProperties GetTinProperties() { var t = Tris.ToList(); var edges = t.SelectMany(x => new[] { x[0].DistanceTo(x[1]), x[1].DistanceTo(x[2]), x[2].DistanceTo(x[0]) }).ToList(); return new() { NumberOfTriangles = t.Count, MinimumTriangleArea = t.Count == 0 ? 0 : t.Min(Area2d), MaximumTriangleArea = t.Count == 0 ? 0 : t.Max(Area2d), MinimumTriangleLength = edges.Count == 0 ? 0 : edges.Min(), MaximumTriangleLength = edges.Count == 0 ? 0 : edges.Max() }; }
    }

    public class TinVolumeSurface : TinSurface
    {
        public ObjectId BaseSurfaceId { get; set; }
        public ObjectId ComparisonSurfaceId { get; set; }
        public double CutFactor { get; set; } = 1;
        public double FillFactor { get; set; } = 1;
        public override bool IsVolumeSurface => true;
        public VolumeSurfaceProperties GetVolumeProperties() => Volumes.Of(this, BaseSurfaceId, ComparisonSurfaceId, CutFactor, FillFactor);
    }

    public class GridSurface : Surface, IGridSurface, ITerrainSurface
    {
        public double SpacingX { get; set; } = 10;
        public double SpacingY { get; set; } = 10;
        public double Orientation { get; set; }
        public GridSurfaceProperties GetGridProperties() => new() { SpacingX = SpacingX, SpacingY = SpacingY, Orientation = Orientation };
        /// <summary>The points sit on a lattice of the spacing, turned by the orientation (radians) about the first point; a cell with all four corners is split into two triangles along its diagonal.</summary>
        internal override IEnumerable<Point3d[]> Tris
        {
            get
            {
                var at = new Dictionary<(long, long), Point3d>();
                double cos = Math.Cos(Orientation), sin = Math.Sin(Orientation);
                foreach (var p in Points) { double dx = p.X - Points[0].X, dy = p.Y - Points[0].Y; at[((long)Math.Round((dx * cos + dy * sin) / SpacingX), (long)Math.Round((dy * cos - dx * sin) / SpacingY))] = p; }
                foreach (var ((i, j), p) in at)
                    if (at.TryGetValue((i + 1, j), out var q) && at.TryGetValue((i + 1, j + 1), out var r) && at.TryGetValue((i, j + 1), out var u)) { yield return [p, q, r]; yield return [p, r, u]; }
            }
        }
    }

    public class GridVolumeSurface : GridSurface
    {
        public ObjectId BaseSurfaceId { get; set; }
        public ObjectId ComparisonSurfaceId { get; set; }
        public double CutFactor { get; set; } = 1;
        public double FillFactor { get; set; } = 1;
        public override bool IsVolumeSurface => true;
        public VolumeSurfaceProperties GetVolumeProperties() => Volumes.Of(this, BaseSurfaceId, ComparisonSurfaceId, CutFactor, FillFactor);
    }

    public static class Volumes
    {
        /// <summary>A volume surface's elevations are the comparison surface's less the base surface's: over each triangle the prism above zero is fill, below zero cut.</summary>
        internal static VolumeSurfaceProperties Of(Surface s, ObjectId baseId, ObjectId comparisonId, double cut, double fill) { double c = 0, f = 0; foreach (var t in Differences(s, baseId, comparisonId)) { var (tc, tf) = Prism(Surface.Area2d(t), t.Select(p => p.Z).Order().ToArray()); c += tc; f += tf; } return new() { BaseSurface = baseId, ComparisonSurface = comparisonId, CutFactor = cut, FillFactor = fill, UnadjustedCutVolume = c, UnadjustedFillVolume = f }; }
        /// <summary>The volume surface's own elevations; with none stored, the comparison surface's triangles less the base surface's elevation at each corner (triangles off the base surface are left out).</summary>
        private static IEnumerable<Point3d[]> Differences(Surface s, ObjectId baseId, ObjectId comparisonId)
        {
            if (s.Points.Count > 0 || CivilDb.Get<Surface>(baseId) is not { } b || CivilDb.Get<Surface>(comparisonId) is not { } c) return s.Tris;
            return c.Tris.Select(t => t.Select(p => b.ElevationAt(p) is double z ? new Point3d(p.X, p.Y, p.Z - z) : (Point3d?)null).ToArray())
                .Where(t => t.All(p => p != null)).Select(t => t.Select(p => p!.Value).ToArray()).ToList();
        }
        /// <summary>Cut and fill of one triangle of plan area a and sorted elevations z. Where z changes sign, the vertex alone on its side holds the corner up to the zero line, of volume a z³ / (3 (z - z') (z - z'')).</summary>
        private static (double cut, double fill) Prism(double a, double[] z) { double net = a * z.Sum() / 3; if (z[0] >= 0) return (0, net); if (z[2] <= 0) return (-net, 0); double f = z[1] >= 0 ? net - a * Math.Pow(z[0], 3) / (3 * (z[0] - z[1]) * (z[0] - z[2])) : a * Math.Pow(z[2], 3) / (3 * (z[2] - z[0]) * (z[2] - z[1])); return (f - net, f); }
    }
}
