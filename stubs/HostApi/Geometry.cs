// Stand-in for the CAD host's managed geometry types (Autodesk.AutoCAD.Geometry): plain value
// types with the members the plug-in calls, computed with ordinary vector arithmetic.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public bool IsEqualTo(Point2d p) => Math.Abs(p.X - X) < 1e-10 && Math.Abs(p.Y - Y) < 1e-10;
        public override string ToString() => $"({X},{Y})";
    }

    public class Point2dCollection : List<Point2d> { }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(IEnumerable<Point3d> points) : base(points) { }
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new(X / l, Y / l, Z / l); }
        public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d Negate() => new(-X, -Y, -Z);
        public static Vector3d operator *(Vector3d v, double f) => new(v.X * f, v.Y * f, v.Z * f);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// X, Y and Z can be assigned in this stub. The host's Point3d, Point2d and Vector3d expose
        /// read-only coordinates, so code that assigns a coordinate builds against this stub but
        /// not against the host.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new(0, 0, 0);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetAsVector() => new(X, Y, Z);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object? o) => o is Point3d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public class Plane
    {
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
    }

    /// <summary>A 4x4 affine transform, row-major; points are column vectors.</summary>
    public struct Matrix3d
    {
        private double[] _m;
        private double[] M => _m ??= [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
        private Matrix3d(double[] m) { _m = m; }

        public static Matrix3d Displacement(Vector3d v) => new([1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1]);

        public static Matrix3d Scaling(double f, Point3d center) =>
            new([f, 0, 0, center.X * (1 - f), 0, f, 0, center.Y * (1 - f), 0, 0, f, center.Z * (1 - f), 0, 0, 0, 1]);

        /// <summary>Rotation by angle about an axis through center (Rodrigues' formula).</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d k = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double[] r =
            [
                t * k.X * k.X + c, t * k.X * k.Y - s * k.Z, t * k.X * k.Z + s * k.Y, 0,
                t * k.X * k.Y + s * k.Z, t * k.Y * k.Y + c, t * k.Y * k.Z - s * k.X, 0,
                t * k.X * k.Z - s * k.Y, t * k.Y * k.Z + s * k.X, t * k.Z * k.Z + c, 0,
                0, 0, 0, 1,
            ];
            return Displacement(center.GetAsVector()) * new Matrix3d(r) * Displacement(center.GetAsVector().Negate());
        }

        /// <summary>Maps world coordinates into the plane's own system (origin at the plane's point, Z along its normal).</summary>
        public static Matrix3d WorldToPlane(Plane plane)
        {
            Vector3d z = plane.Normal;
            // Arbitrary-axis rule for the plane's X direction.
            Vector3d x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(z).GetNormal();
            Vector3d y = z.CrossProduct(x).GetNormal();
            Vector3d o = plane.PointOnPlane.GetAsVector();
            return new([x.X, x.Y, x.Z, -x.DotProduct(o), y.X, y.Y, y.Z, -y.DotProduct(o), z.X, z.Y, z.Z, -z.DotProduct(o), 0, 0, 0, 1]);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += a.M[i * 4 + k] * b.M[k * 4 + j];
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p) => new(
            M[0] * p.X + M[1] * p.Y + M[2] * p.Z + M[3],
            M[4] * p.X + M[5] * p.Y + M[6] * p.Z + M[7],
            M[8] * p.X + M[9] * p.Y + M[10] * p.Z + M[11]);
    }
}
