// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): points, vectors, row-major matrices,
// tolerances, point collections and extents, with real arithmetic and value equality.
using System.Collections.ObjectModel;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Equality tolerances for points and vectors.
    /// </summary>
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint)
        {
            EqualVector = equalVector;
            EqualPoint = equalPoint;
        }

        public double EqualVector { get; }
        public double EqualPoint { get; }

        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);
    }

    public readonly struct Vector2d : IEquatable<Vector2d>
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);

        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;

        public bool Equals(Vector2d o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Vector2d o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    public readonly struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public Vector2d GetVectorTo(Point2d p) => p - this;
        public double GetDistanceTo(Point2d p) => (p - this).Length;
        public Point2d TransformBy(Matrix2d m) => new Point2d(m[0, 0] * X + m[0, 1] * Y + m[0, 2], m[1, 0] * X + m[1, 1] * Y + m[1, 2]);
        public bool IsEqualTo(Point2d p, Tolerance tol) => GetDistanceTo(p) <= tol.EqualPoint;

        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public bool Equals(Point2d o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Point2d o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    public readonly struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(LengthSqrd);
        public double LengthSqrd => X * X + Y * Y + Z * Z;
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public Vector3d GetNormal() => Length == 0 ? this : this / Length;
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;

        public Vector3d TransformBy(Matrix3d m) => new Vector3d(
            m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z,
            m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z,
            m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public bool Equals(Vector3d o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Vector3d o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    public readonly struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public Vector3d GetVectorTo(Point3d p) => p - this;
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);

        public Point3d TransformBy(Matrix3d m) => new Point3d(
            m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
            m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
            m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);

        public bool IsEqualTo(Point3d p, Tolerance tol) => DistanceTo(p) <= tol.EqualPoint;

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        /// <summary>
        /// Equals compares coordinates exactly, and this stub defines no == or != operator, unlike
        /// AutoCAD, whose Point3d == and != compare points within Tolerance.Global.
        /// </summary>
        public bool Equals(Point3d o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Point3d o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => Geo.Format(X, Y, Z);
    }

    /// <summary>
    /// A 3x3 row-major matrix of a 2D affine transform.
    /// </summary>
    public struct Matrix2d
    {
        private readonly double[] _m;

        public Matrix2d(double[] values)
        {
            if (values == null || values.Length != 9)
            {
                throw new ArgumentException("A Matrix2d takes 9 values.");
            }
            _m = (double[])values.Clone();
        }

        public double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row * 3 + column];

        public static Matrix2d Displacement(Vector2d v) => new Matrix2d(new double[] { 1, 0, v.X, 0, 1, v.Y, 0, 0, 1 });
    }

    /// <summary>
    /// A 4x4 row-major matrix: element [row, column] is at row * 4 + column of ToArray, and the
    /// translation is the last column. The default value is the identity.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] _m;

        public Matrix3d(double[] values)
        {
            if (values == null || values.Length != 16)
            {
                throw new ArgumentException("A Matrix3d takes 16 values.");
            }
            _m = (double[])values.Clone();
        }

        public double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row * 4 + column];
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>
        /// The matrix mapping the "from" coordinate system onto the "to" one.
        /// </summary>
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            return Frame(toOrigin, toXAxis, toYAxis, toZAxis) * Frame(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();
        }

        private static Matrix3d Frame(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });

        public double[] ToArray()
        {
            var a = new double[16];
            for (int i = 0; i < 16; i++)
            {
                a[i] = this[i / 4, i % 4];
            }
            return a;
        }

        /// <summary>
        /// Gauss-Jordan inverse; a singular matrix throws.
        /// </summary>
        public Matrix3d Inverse()
        {
            var a = ToArray();
            var inv = Identity.ToArray();
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                {
                    if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = r;
                }
                if (Math.Abs(a[pivot * 4 + col]) < 1e-300)
                {
                    throw new InvalidOperationException("eNotInvertible");
                }
                for (int k = 0; k < 4; k++)
                {
                    (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                    (inv[col * 4 + k], inv[pivot * 4 + k]) = (inv[pivot * 4 + k], inv[col * 4 + k]);
                }
                double d = a[col * 4 + col];
                for (int k = 0; k < 4; k++)
                {
                    a[col * 4 + k] /= d;
                    inv[col * 4 + k] /= d;
                }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r * 4 + col];
                    for (int k = 0; k < 4; k++)
                    {
                        a[r * 4 + k] -= f * a[col * 4 + k];
                        inv[r * 4 + k] -= f * inv[col * 4 + k];
                    }
                }
            }
            return new Matrix3d(inv);
        }

        public bool IsEqualTo(Matrix3d m)
        {
            var tol = Tolerance.Global;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (Math.Abs(this[i, j] - m[i, j]) > (j == 3 ? tol.EqualPoint : tol.EqualVector))
                        return false;
            return true;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix3d(r);
        }
    }

    public class Point3dCollection : Collection<Point3d>
    {
        public Point3dCollection() { }

        public Point3dCollection(Point3d[] points) : base(new List<Point3d>(points)) { }
    }

    /// <summary>
    /// An axis-aligned box; the default value is empty, so its first AddPoint sets both corners.
    /// </summary>
    public struct Extents3d
    {
        private bool _set;

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            if (!_set)
            {
                MinPoint = MaxPoint = p;
                _set = true;
                return;
            }
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
    }

    internal static class Geo
    {
        internal static string Format(params double[] values) =>
            "(" + string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture))) + ")";

        /// <summary>
        /// The X axis of the object coordinate system of a plane with this normal (the DXF arbitrary-axis rule).
        /// </summary>
        internal static Vector3d OcsXAxis(Vector3d normal)
        {
            var n = normal.GetNormal();
            var x = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            return x.GetNormal();
        }
    }
}
