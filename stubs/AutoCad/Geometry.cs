// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry API (AutoCAD itself can't be had here): plain vector math.
using System.Collections.ObjectModel;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d(double x, double y) : IEquatable<Point2d>
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double GetDistanceTo(Point2d p) => (p - this).Length;
    public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);
    public static Point2d operator +(Point2d a, Vector2d v) => new(a.X + v.X, a.Y + v.Y);
    public static Point2d operator -(Point2d a, Vector2d v) => new(a.X - v.X, a.Y - v.Y);
    public bool Equals(Point2d p) => X == p.X && Y == p.Y;
    public override bool Equals(object? o) => o is Point2d p && Equals(p);
    public override int GetHashCode() => (X, Y).GetHashCode();
    public override string ToString() => FormattableString.Invariant($"({X},{Y})");
}

public readonly struct Point3d(double x, double y, double z) : IEquatable<Point3d>
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
    public static Point3d Origin => default;
    public double DistanceTo(Point3d p) => (p - this).Length;
    internal Vector3d GetAsVector() => new(X, Y, Z);
    public Point3d TransformBy(Matrix3d m) => new(
        m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
        m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
        m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Vector3d v) => new(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
    public static Point3d operator -(Point3d a, Vector3d v) => new(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
    public bool Equals(Point3d p) => X == p.X && Y == p.Y && Z == p.Z;
    public override bool Equals(object? o) => o is Point3d p && Equals(p);
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

public readonly struct Vector2d(double x, double y) : IEquatable<Vector2d>
{
    public double X { get; } = x;
    public double Y { get; } = y;
    internal double Length => Math.Sqrt(X * X + Y * Y);
    public Vector2d GetNormal() { var l = Length; return l == 0 ? this : new(X / l, Y / l); }
    public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
    public static Vector2d operator *(Vector2d v, double s) => new(v.X * s, v.Y * s);
    public bool Equals(Vector2d v) => X == v.X && Y == v.Y;
    public override bool Equals(object? o) => o is Vector2d v && Equals(v);
    public override int GetHashCode() => (X, Y).GetHashCode();
    public override string ToString() => FormattableString.Invariant($"({X},{Y})");
}

public readonly struct Vector3d(double x, double y, double z) : IEquatable<Vector3d>
{
    public double X { get; } = x;
    public double Y { get; } = y;
    internal double Z { get; } = z;
    internal static Vector3d XAxis => new(1, 0, 0);
    internal static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    internal bool IsZeroLength() => Length <= 1e-12;
    public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new(X / l, Y / l, Z / l); }
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    internal Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public bool IsParallelTo(Vector3d v) => !IsZeroLength() && !v.IsZeroLength() && CrossProduct(v).Length <= 1e-9 * Length * v.Length;
    internal Vector3d TransformBy(Matrix3d m) => new(
        m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z, m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z, m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z);
    public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
    public bool Equals(Vector3d v) => X == v.X && Y == v.Y && Z == v.Z;
    public override bool Equals(object? o) => o is Vector3d v && Equals(v);
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

// 4x4 affine matrix, row-major, acting on column vectors (p' = M·p). A null array is the identity.
public readonly struct Matrix3d
{
    readonly double[]? m;
    internal Matrix3d(double[] data) { if (data.Length != 16) throw new ArgumentException("16 elemente"); m = (double[])data.Clone(); }
    internal double this[int row, int column] => m == null ? (row == column ? 1 : 0) : m[row * 4 + column];
    internal double[] ToArray() { var r = new double[16]; for (int i = 0; i < 16; i++) r[i] = this[i / 4, i % 4]; return r; }
    /// <summary>
    /// Only checks that the first two columns have equal length, so a skewed matrix, or one with a
    /// different Z scale, still passes. AutoCAD also requires all three axes to be perpendicular
    /// and equally scaled.
    /// </summary>
    internal bool IsUniscaledOrtho() { var x = new Vector3d(this[0, 0], this[1, 0], this[2, 0]); return Math.Abs(x.Length - new Vector3d(this[0, 1], this[1, 1], this[2, 1]).Length) < 1e-9; }
    // determinant of the 3x3 linear part (negative for mirrorings)
    internal double Det3 => this[0, 0] * (this[1, 1] * this[2, 2] - this[1, 2] * this[2, 1])
        - this[0, 1] * (this[1, 0] * this[2, 2] - this[1, 2] * this[2, 0]) + this[0, 2] * (this[1, 0] * this[2, 1] - this[1, 1] * this[2, 0]);

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var r = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            { double s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; r[i * 4 + j] = s; }
        return new Matrix3d(r, 0);
    }
    Matrix3d(double[] r, int _) { m = r; }
    public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;

    public static Matrix3d Displacement(Vector3d v) => new([1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1], 0);
    public static Matrix3d Scaling(double s, Point3d c) =>
        new([s, 0, 0, c.X * (1 - s), 0, s, 0, c.Y * (1 - s), 0, 0, s, c.Z * (1 - s), 0, 0, 0, 1], 0);
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c, x = u.X, y = u.Y, z = u.Z;
        var l = new Matrix3d([t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
            t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
            t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0, 0, 0, 0, 1], 0);
        return Displacement(center.GetAsVector()) * l * Displacement(-center.GetAsVector());
    }
    // Mirror in the plane through the line that holds the Z axis direction (the 2D mirror for lines in XY).
    public static Matrix3d Mirroring(Line3d line)
    {
        var d = line.EndPoint - line.StartPoint;
        var n = new Vector3d(-d.Y, d.X, 0);
        if (n.IsZeroLength()) n = Vector3d.XAxis;
        return Mirroring(n.GetNormal(), line.StartPoint);
    }
    static Matrix3d Mirroring(Vector3d n, Point3d p)
    {   // Householder reflection I - 2nn^T about the plane through p
        double x = n.X, y = n.Y, z = n.Z;
        var h = new Matrix3d([1 - 2 * x * x, -2 * x * y, -2 * x * z, 0, -2 * x * y, 1 - 2 * y * y, -2 * y * z, 0,
            -2 * x * z, -2 * y * z, 1 - 2 * z * z, 0, 0, 0, 0, 1], 0);
        return Displacement(p.GetAsVector()) * h * Displacement(-p.GetAsVector());
    }
    public override string ToString() => string.Join(",", ToArray().Select(v => v.ToString(CultureInfo.InvariantCulture)));
}

public readonly struct Scale3d
{
    public Scale3d(double s) : this(s, s, s) { }
    internal Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    internal double Z { get; }
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

public class Line3d(Point3d start, Point3d end)
{
    internal Point3d StartPoint { get; } = start;
    internal Point3d EndPoint { get; } = end;
}

public class Point2dCollection : Collection<Point2d> { }
public class DoubleCollection : Collection<double> { }
public class IntegerCollection : Collection<int> { }
