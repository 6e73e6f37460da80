// Stand-in for AutoCAD's curve and hatch entities (Autodesk.AutoCAD.DatabaseServices; AutoCAD itself can't be had here).
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

// Plane geometry shared by the entities.
internal static class EntGeo
{
    internal const double Pi2 = 2 * Math.PI;
    internal static double Scara(Matrix3d m) => Vector3d.XAxis.TransformBy(m).Length;
    // the unit vector at angle a in XY
    internal static Vector3d Directie(double a) => new(Math.Cos(a), Math.Sin(a), 0);
    internal static double Norm(double a) { a %= Pi2; if (a < 0) a += Pi2; return a > Pi2 - 1e-12 ? 0 : a; }
    // direction angle `a` after m
    internal static double Unghi(Matrix3d m, double a)
    {
        var d = Directie(a).TransformBy(m);
        return Norm(Math.Atan2(d.Y, d.X));
    }
    // points bounding c + u·cos t + v·sin t for t in [t0, t1]: the ends and the extremes per axis
    internal static IEnumerable<Point3d> ArcExt(Point3d c, Vector3d u, Vector3d v, double t0, double t1)
    {
        Point3d At(double t) => c + u * Math.Cos(t) + v * Math.Sin(t);
        yield return At(t0); yield return At(t1);
        foreach (var (a, b) in new[] { (u.X, v.X), (u.Y, v.Y), (u.Z, v.Z) })
            for (int k = -4; k <= 4; k++) { double t = Math.Atan2(b, a) + k * Math.PI; if (t > t0 && t < t1) yield return At(t); }
    }
    // box x0..x1 × y0..y1 in a frame at o turned by rot
    internal static Extents3d Caseta(Point3d o, double rot, double x0, double y0, double x1, double y1)
    {
        var u = Directie(rot); var v = new Vector3d(-u.Y, u.X, 0);
        return Extents3d.DinPuncte([o + u * x0 + v * y0, o + u * x1 + v * y0, o + u * x0 + v * y1, o + u * x1 + v * y1]);
    }
    internal static DBObjectCollection Col(DBObject? o) { var c = new DBObjectCollection(); if (o != null) c.Add(o); return c; }
}

// A chain of straight and arc (bulge) segments: the geometry of curves, hatch loops and offsets.
internal sealed class Cale
{
    internal readonly List<Point3d> P = new();
    internal readonly List<double> B = new();
    internal bool Inchisa;
    internal Cale Adauga(Point3d p, double b = 0) { P.Add(p); B.Add(b); return this; }
    internal int N => P.Count < 2 ? 0 : Inchisa ? P.Count : P.Count - 1;
    Point3d Q(int i) => P[i % P.Count];

    // segment i as an arc: centre, radius, start angle, signed sweep (false when straight)
    internal bool Arc(int i, out Point3d c, out double r, out double a0, out double th)
    {
        c = default; r = a0 = th = 0;
        Point3d p = Q(i), q = Q(i + 1);
        double dx = q.X - p.X, dy = q.Y - p.Y, ch = Math.Sqrt(dx * dx + dy * dy);
        if (Math.Abs(B[i % P.Count]) < 1e-12 || ch < 1e-12) return false;
        th = 4 * Math.Atan(B[i % P.Count]);
        double k = 0.5 / Math.Tan(th / 2);
        c = new Point3d((p.X + q.X) / 2 - dy * k, (p.Y + q.Y) / 2 + dx * k, p.Z);
        r = ch / (2 * Math.Abs(Math.Sin(th / 2)));
        a0 = Math.Atan2(p.Y - c.Y, p.X - c.X);
        return true;
    }
    double Lung(int i) => Arc(i, out _, out var r, out _, out var th) ? r * Math.Abs(th) : Q(i).DistanceTo(Q(i + 1));
    Point3d Pe(int i, double f) => Arc(i, out var c, out var r, out var a0, out var th)
        ? c + EntGeo.Directie(a0 + th * f) * r : Q(i) + (Q(i + 1) - Q(i)) * f;
    (int, double) Loc(double t)
    {
        if (P.Count == 0) throw new Exception(ErrorStatus.InvalidInput);
        t = Math.Max(0, Math.Min(N, t));
        int i = Math.Min(Math.Max(N - 1, 0), (int)Math.Floor(t));
        return (i, t - i);
    }
    internal double Dist(double t) { var (i, f) = Loc(t); double s = 0; for (int j = 0; j < i; j++) s += Lung(j); return s + f * Lung(i); }
    internal Point3d Pct(double t) { var (i, f) = Loc(t); return Pe(i, f); }
    // signed area (counter-clockwise positive), closed by the chord when open
    internal double Arie
    {
        get
        {
            double s = 0;
            for (int i = 0; i < P.Count; i++) { Point3d a = P[i], b = Q(i + 1); s += a.X * b.Y - b.X * a.Y; }
            s /= 2;
            for (int i = 0; i < N; i++) if (Arc(i, out _, out var r, out _, out var th)) s += r * r / 2 * (th - Math.Sin(th));
            return s;
        }
    }
    internal IEnumerable<Point3d> Extreme()
    {
        for (int i = 0; i < P.Count; i++)
        {
            yield return P[i];
            if (i < N && Arc(i, out var c, out var r, out var a0, out var th))
                foreach (var p in EntGeo.ArcExt(c, new Vector3d(r, 0, 0), new Vector3d(0, r, 0), Math.Min(a0, a0 + th), Math.Max(a0, a0 + th))) yield return p;
        }
    }
    internal Cale Transforma(Matrix3d m)
    {
        var r = new Cale { Inchisa = Inchisa }; bool o = m.Det3 < 0;
        for (int i = 0; i < P.Count; i++) r.Adauga(P[i].TransformBy(m), o ? -B[i] : B[i]);
        return r;
    }
    internal Cale Invers()
    {
        var r = new Cale { Inchisa = Inchisa }; int n = P.Count;
        for (int i = n - 1; i >= 0; i--) r.Adauga(P[i], i > 0 ? -B[i - 1] : Inchisa ? -B[n - 1] : 0);
        return r;
    }
    // appends another chain, merging a shared joint (the joint takes the next segment's bulge)
    internal void Lipeste(Cale d)
    {
        for (int i = 0; i < d.P.Count; i++)
        {
            double b = i < d.N ? d.B[i] : 0;
            if (P.Count > 0 && P[P.Count - 1].DistanceTo(d.P[i]) < 1e-9) B[B.Count - 1] = b; else Adauga(d.P[i], b);
        }
    }
    // the chain offset by d to the right of its direction; null when it folds over
    internal Cale? Paralela(double d)
    {
        var c = new Cale { Inchisa = Inchisa }; c.Lipeste(this);
        if (Inchisa && c.P.Count > 1 && c.P[c.P.Count - 1].DistanceTo(c.P[0]) < 1e-9) { c.P.RemoveAt(c.P.Count - 1); c.B.RemoveAt(c.B.Count - 1); }
        int n = c.N;
        if (n == 0) return null;
        var s0 = new Point3d[n]; var s1 = new Point3d[n]; var dr = new bool[n];
        for (int i = 0; i < n; i++)
        {
            Point3d p = c.Q(i), q = c.Q(i + 1);
            if (c.Arc(i, out var o, out var r, out _, out var th))
            {
                double k = (r + (th > 0 ? d : -d)) / r;
                if (k <= 1e-9) return null;
                s0[i] = o + (p - o) * k; s1[i] = o + (q - o) * k;
                continue;
            }
            var u = (q - p).GetNormal(); var v = new Vector3d(u.Y * d, -u.X * d, 0);
            s0[i] = p + v; s1[i] = q + v; dr[i] = true;
        }
        var js = (Point3d[])s0.Clone(); var je = (Point3d[])s1.Clone();
        for (int i = Inchisa ? 0 : 1; i < n; i++)
        {
            int a = (i + n - 1) % n;
            if (je[a].DistanceTo(js[i]) < 1e-9 || !dr[a] || !dr[i]) continue;
            Vector3d u = s1[a] - s0[a], w = s1[i] - s0[i];
            double den = u.X * w.Y - u.Y * w.X;
            if (Math.Abs(den) < 1e-12 * u.Length * w.Length) continue;
            double t = ((s0[i].X - s0[a].X) * w.Y - (s0[i].Y - s0[a].Y) * w.X) / den;
            je[a] = js[i] = s0[a] + u * t;
        }
        var rez = new Cale { Inchisa = Inchisa };
        for (int i = 0; i < n; i++)
        {
            if (dr[i] && (je[i] - js[i]).DotProduct(c.Q(i + 1) - c.Q(i)) <= 0) return null;
            rez.Adauga(js[i], dr[i] ? 0 : c.B[i]);
            if (i == n - 1 ? !Inchisa || je[i].DistanceTo(js[0]) > 1e-9 : je[i].DistanceTo(js[i + 1]) > 1e-9) rez.Adauga(je[i]);
        }
        return rez;
    }
}

public abstract class Curve : Entity
{
    // the curve as a chain of straight/arc segments (parameter i..i+1 = segment i unless overridden)
    internal abstract Cale Drum();
    internal virtual bool EsteInchisa => Drum().Inchisa;
    public bool Closed => EsteInchisa;
    public virtual double Area => Math.Abs(Drum().Arie);
    public virtual double StartParam => 0;
    public virtual double EndParam => Drum().N;
    internal Point3d StartPoint => GetPointAtParameter(StartParam);
    internal Point3d EndPoint => GetPointAtParameter(EndParam);
    public virtual double GetDistanceAtParameter(double value) => Drum().Dist(value);
    public virtual Point3d GetPointAtParameter(double value) => Drum().Pct(value);
    public virtual Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
    internal double GetParameterAtDistance(double dist)
    {
        double a = StartParam, b = EndParam, l0 = GetDistanceAtParameter(a);
        if (dist < -1e-9 || dist > GetDistanceAtParameter(b) - l0 + 1e-9) throw new Exception(ErrorStatus.InvalidInput);
        for (int i = 0; i < 60; i++) { double m = (a + b) / 2; if (GetDistanceAtParameter(m) - l0 < dist) a = m; else b = m; }
        return (a + b) / 2;
    }
    /// <summary>
    /// The base throws NotApplicable, so in this stub Polyline2d, Ellipse and Spline give no offset
    /// curves, whereas AutoCAD offsets them (an ellipse, for one, yields a spline).
    /// </summary>
    public virtual DBObjectCollection GetOffsetCurves(double offsetDist) => throw new Exception(ErrorStatus.NotApplicable);
    public override Extents3d GeometricExtents => Extents3d.DinPuncte(Drum().Extreme());
}

public class Line : Curve
{
    public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
    internal override string NumeDxf => "LINE";
    public new Point3d StartPoint { get; set; }
    public new Point3d EndPoint { get; set; }
    internal double Length => StartPoint.DistanceTo(EndPoint);
    internal override Cale Drum() => new Cale().Adauga(StartPoint).Adauga(EndPoint);
    public override double EndParam => Length;
    public override double GetDistanceAtParameter(double value) => value;
    public override Point3d GetPointAtParameter(double value) => Length == 0 ? StartPoint : StartPoint + (EndPoint - StartPoint) * (value / Length);
    public override void TransformBy(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
    public override DBObjectCollection GetOffsetCurves(double offsetDist)
    {
        var u = (EndPoint - StartPoint).GetNormal(); var v = new Vector3d(u.Y * offsetDist, -u.X * offsetDist, 0);
        var l = (Line)Clone(); l.StartPoint += v; l.EndPoint += v;
        return EntGeo.Col(l);
    }
}

// a lightweight polyline vertex
internal struct Varf { public Point2d P; public double B, W0, W1; }

public class Polyline : Curve
{
    internal List<Varf> V = new();
    public Polyline() { }
    public Polyline(int vertices) { V.Capacity = vertices; }
    internal override string NumeDxf => "LWPOLYLINE";
    public new bool Closed { get; set; }
    internal override bool EsteInchisa => Closed;
    public double Elevation { get; set; }
    public int NumberOfVertices => V.Count;
    public Point2d GetPoint2dAt(int index) => V[index].P;
    public Point3d GetPoint3dAt(int index) => new(V[index].P.X, V[index].P.Y, Elevation);
    public double GetBulgeAt(int index) => V[index].B;
    public double GetStartWidthAt(int index) => V[index].W0;
    public double GetEndWidthAt(int index) => V[index].W1;
    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
        V.Insert(index, new Varf { P = pt, B = bulge, W0 = startWidth, W1 = endWidth });
    internal override Cale Drum()
    {
        var c = new Cale { Inchisa = Closed };
        foreach (var v in V) c.Adauga(new Point3d(v.P.X, v.P.Y, Elevation), v.B);
        return c;
    }
    public override void TransformBy(Matrix3d m)
    {
        bool o = m.Det3 < 0; double s = EntGeo.Scara(m), z = new Point3d(0, 0, Elevation).TransformBy(m).Z;
        for (int i = 0; i < V.Count; i++)
        {
            var v = V[i]; var p = new Point3d(v.P.X, v.P.Y, Elevation).TransformBy(m);
            V[i] = new Varf { P = new Point2d(p.X, p.Y), B = o ? -v.B : v.B, W0 = v.W0 * s, W1 = v.W1 * s };
        }
        Elevation = z;
    }
    public override DBObjectCollection GetOffsetCurves(double offsetDist)
    {
        var c = Drum().Paralela(offsetDist);
        if (c == null) return EntGeo.Col(null);
        double w = V.Count > 0 && V.All(v => v.W0 == V[0].W0 && v.W1 == V[0].W0) ? V[0].W0 : 0;
        var pl = (Polyline)Clone(); pl.V = new();
        for (int i = 0; i < c.P.Count; i++) pl.AddVertexAt(i, new Point2d(c.P[i].X, c.P[i].Y), c.B[i], w, w);
        return EntGeo.Col(pl);
    }
}

public enum Vertex2dType { SimpleVertex = 0, CurveFitVertex = 1, SplineFitVertex = 2, SplineControlVertex = 3 }

public class Vertex2d : Entity
{
    internal Vertex2d(Point3d position, double bulge, double startWidth, double endWidth)
    { Position = position; Bulge = bulge; StartWidth = startWidth; EndWidth = endWidth; }
    internal override string NumeDxf => "VERTEX";
    public Point3d Position { get; set; }
    public double Bulge { get; set; }
    internal double StartWidth { get; set; }
    internal double EndWidth { get; set; }
    public Vertex2dType VertexType { get; set; }
    public override Extents3d GeometricExtents => new(Position, Position);
    public override void TransformBy(Matrix3d m)
    {
        Position = Position.TransformBy(m); double s = EntGeo.Scara(m);
        if (m.Det3 < 0) Bulge = -Bulge;
        StartWidth *= s; EndWidth *= s;
    }
}

// 2D polyline: its vertices are database objects it owns, enumerated as ObjectIds.
public class Polyline2d : Curve, IEnumerable
{
    internal List<ObjectId> Varfuri = new();
    internal Polyline2d() { }
    internal override string NumeDxf => "POLYLINE";
    public new bool Closed { get; set; }
    internal override bool EsteInchisa => Closed;
    public double Elevation { get; set; }
    public IEnumerator GetEnumerator() => Varfuri.GetEnumerator();
    IEnumerable<Vertex2d> Vx => Varfuri.Select(i => i.O as Vertex2d).Where(v => v is { Sters: false })!;
    internal override Cale Drum()
    {
        var c = new Cale { Inchisa = Closed };
        foreach (var v in Vx) if (v.VertexType != Vertex2dType.SplineControlVertex) c.Adauga(new Point3d(v.Position.X, v.Position.Y, Elevation), v.Bulge);
        return c;
    }
    public override void TransformBy(Matrix3d m)
    {
        foreach (var v in Vx) { v.Scrie(); v.TransformBy(m); }
        Elevation = new Point3d(0, 0, Elevation).TransformBy(m).Z;
    }
    internal override List<ObjectId>? Copii { get => Varfuri; set => Varfuri = value!; }
}

public class Polyline3d : Curve
{
    internal List<Point3d> Puncte = new();
    internal Polyline3d() { }
    internal override string NumeDxf => "POLYLINE";
    public new bool Closed { get; set; }
    internal override bool EsteInchisa => Closed;
    internal override Cale Drum() { var c = new Cale { Inchisa = Closed }; foreach (var p in Puncte) c.Adauga(p); return c; }
    public override void TransformBy(Matrix3d m) => Puncte = Puncte.Select(p => p.TransformBy(m)).ToList();
}

public class Circle : Curve
{
    internal Circle() { }
    /// <summary>
    /// The normal argument is ignored, so the circle always lies in a plane parallel to XY, unlike
    /// AutoCAD, where the normal sets the circle's plane.
    /// </summary>
    public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
    internal override string NumeDxf => "CIRCLE";
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    internal override bool EsteInchisa => true;
    internal override Cale Drum() => new Cale { Inchisa = true }.Adauga(Center + new Vector3d(Radius, 0, 0), 1).Adauga(Center - new Vector3d(Radius, 0, 0), 1);
    public override double Area => Math.PI * Radius * Radius;
    public override double EndParam => EntGeo.Pi2;
    public override double GetDistanceAtParameter(double value) => Radius * value;
    public override Point3d GetPointAtParameter(double value) => Center + EntGeo.Directie(value) * Radius;
    public override Extents3d GeometricExtents => new(Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0));
    public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= EntGeo.Scara(m); }
    public override DBObjectCollection GetOffsetCurves(double offsetDist)
    {
        if (Radius + offsetDist <= 1e-9) return EntGeo.Col(null);
        var c = (Circle)Clone(); c.Radius += offsetDist;
        return EntGeo.Col(c);
    }
}

// Angles in radians, counter-clockwise from StartAngle to EndAngle; parameters are angles.
public class Arc : Curve
{
    public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
    internal override string NumeDxf => "ARC";
    internal Point3d Center { get; set; }
    internal double Radius { get; set; }
    internal double StartAngle { get; set; }
    internal double EndAngle { get; set; }
    internal double TotalAngle { get { var s = EntGeo.Norm(EndAngle - StartAngle); return s < 1e-12 ? EntGeo.Pi2 : s; } }
    public override double StartParam => StartAngle;
    public override double EndParam => StartAngle + TotalAngle;
    public override double GetDistanceAtParameter(double value) => Radius * (value - StartAngle);
    public override Point3d GetPointAtParameter(double value) => Center + EntGeo.Directie(value) * Radius;
    internal override Cale Drum() => new Cale().Adauga(StartPoint, Math.Tan(TotalAngle / 4)).Adauga(EndPoint);
    public override Extents3d GeometricExtents => Extents3d.DinPuncte(EntGeo.ArcExt(Center, new Vector3d(Radius, 0, 0), new Vector3d(0, Radius, 0), StartParam, EndParam));
    public override void TransformBy(Matrix3d m)
    {
        Point3d a = StartPoint.TransformBy(m), b = EndPoint.TransformBy(m);
        if (m.Det3 < 0) (a, b) = (b, a);
        Center = Center.TransformBy(m); Radius *= EntGeo.Scara(m);
        StartAngle = EntGeo.Norm(Math.Atan2(a.Y - Center.Y, a.X - Center.X));
        EndAngle = EntGeo.Norm(Math.Atan2(b.Y - Center.Y, b.X - Center.X));
    }
    public override DBObjectCollection GetOffsetCurves(double offsetDist)
    {
        if (Radius + offsetDist <= 1e-9) return EntGeo.Col(null);
        var c = (Arc)Clone(); c.Radius += offsetDist;
        return EntGeo.Col(c);
    }
}

// Parameters 0..2π for a full ellipse; a point is Center + MajorAxis·cos t + MinorAxis·sin t.
public class Ellipse : Curve
{
    internal double P0, P1 = EntGeo.Pi2;
    internal Ellipse() { }
    internal override string NumeDxf => "ELLIPSE";
    internal Point3d Center { get; set; }
    internal Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
    internal double RadiusRatio { get; set; } = 1;
    internal Vector3d MinorAxis => new Vector3d(-MajorAxis.Y, MajorAxis.X, 0) * RadiusRatio;
    internal override bool EsteInchisa => Math.Abs(P1 - P0 - EntGeo.Pi2) < 1e-9;
    public override double StartParam => P0;
    public override double EndParam => P1;
    public override Point3d GetPointAtParameter(double value) => Center + MajorAxis * Math.Cos(value) + MinorAxis * Math.Sin(value);
    public override double GetDistanceAtParameter(double value)
    {   // Simpson's rule on |dP/dt|
        const int n = 512; double h = (value - P0) / n, s = 0;
        for (int i = 0; i <= n; i++)
        {
            double t = P0 + i * h, f = (MinorAxis * Math.Cos(t) - MajorAxis * Math.Sin(t)).Length;
            s += f * (i == 0 || i == n ? 1 : i % 2 == 1 ? 4 : 2);
        }
        return s * h / 3;
    }
    internal override Cale Drum()
    {
        // The curve is sampled as 512 straight pieces, so anything built from Drum is approximate,
        // unlike AutoCAD, which works on the exact ellipse. This includes a hatch loop made from
        // the ellipse and the area of an open ellipse.
        const int n = 512; var c = new Cale { Inchisa = EsteInchisa };
        for (int i = 0; i < (c.Inchisa ? n : n + 1); i++) c.Adauga(GetPointAtParameter(P0 + (P1 - P0) * i / n));
        return c;
    }
    public override double Area => EsteInchisa ? Math.PI * MajorAxis.Length * MinorAxis.Length : base.Area;
    public override Extents3d GeometricExtents => Extents3d.DinPuncte(EntGeo.ArcExt(Center, MajorAxis, MinorAxis, P0, P1));
    public override void TransformBy(Matrix3d m)
    {
        Center = Center.TransformBy(m); MajorAxis = MajorAxis.TransformBy(m);
        if (m.Det3 < 0) { double a = EntGeo.Norm(-P1); P1 = a + (P1 - P0); P0 = a; }
    }
}

// Drawn through its fit points, else its control points (the polygon stands in for the spline).
public class Spline : Curve
{
    internal List<Point3d> Control = new(), Fit = new();
    internal List<double> Noduri = new(), Ponderi = new();
    internal bool Inchis;
    internal Spline() { }
    internal override string NumeDxf => "SPLINE";
    internal int Degree { get; set; } = 3;
    internal override bool EsteInchisa => Inchis;
    /// <summary>
    /// No spline is evaluated. The curve is the straight-line polygon through the fit points, or
    /// through the control points when there are fewer than two fit points. Lengths, points and
    /// areas therefore differ from AutoCAD's true spline.
    /// </summary>
    internal override Cale Drum() { var c = new Cale { Inchisa = Inchis }; foreach (var p in Fit.Count > 1 ? Fit : Control) c.Adauga(p); return c; }
    public override void TransformBy(Matrix3d m)
    {
        Control = Control.Select(p => p.TransformBy(m)).ToList();
        Fit = Fit.Select(p => p.TransformBy(m)).ToList();
    }
}

public class Leader : Curve
{
    internal List<Point3d> Varfuri = new();
    internal Leader() { }
    internal override string NumeDxf => "LEADER";
    public ObjectId Annotation { get; set; }
    internal bool HasArrowHead { get; set; } = true;
    public int NumVertices => Varfuri.Count;
    public Point3d VertexAt(int index) => Varfuri[index];
    internal override Cale Drum() { var c = new Cale(); foreach (var p in Varfuri) c.Adauga(p); return c; }
    public override void TransformBy(Matrix3d m) => Varfuri = Varfuri.Select(p => p.TransformBy(m)).ToList();
}

public enum HatchPatternType { PreDefined = 1 }
[Flags]
public enum HatchLoopTypes { External = 1, Polyline = 2, Outermost = 16 }

// A hatch boundary loop: kind, closed geometry and the curves it came from. Never changed once made.
internal sealed class Bucla(HatchLoopTypes tip, Cale drum, List<ObjectId> ids)
{
    internal readonly HatchLoopTypes Tip = tip;
    internal readonly Cale Drum = drum;
    internal readonly List<ObjectId> Ids = ids;
    internal bool Exterior => (Tip & (HatchLoopTypes.External | HatchLoopTypes.Outermost)) != 0;
}

public class Hatch : Entity
{
    internal List<Bucla> Bucle = new();
    public Hatch() { }
    internal override string NumeDxf => "HATCH";
    internal HatchPatternType PatternType { get; set; } = HatchPatternType.PreDefined;
    internal string PatternName { get; set; } = "";
    internal bool IsSolidFill => string.Equals(PatternName, "SOLID", StringComparison.OrdinalIgnoreCase);
    public double PatternScale { get; set; } = 1;
    internal double PatternAngle { get; set; }
    /// <summary>
    /// Only stored in this stub: the loops keep their geometry when the boundary curves change,
    /// unlike an associative hatch in AutoCAD, which follows its boundary.
    /// </summary>
    public bool Associative { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public double Elevation { get; set; }
    public void SetHatchPattern(HatchPatternType patType, string patName) { PatternType = patType; PatternName = patName; }
    // the loop takes the curves' geometry as it is now (joined end to end)
    public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
    {
        var c = new Cale { Inchisa = true };
        foreach (var id in dbObjIds)
        {
            var d = (id.O as Curve ?? throw new Exception(ErrorStatus.InvalidInput)).Drum();
            if (c.P.Count > 0 && d.P.Count > 1 && c.P[c.P.Count - 1].DistanceTo(d.P[d.P.Count - 1]) < c.P[c.P.Count - 1].DistanceTo(d.P[0])) d = d.Invers();
            c.Lipeste(d);
        }
        Scrie();
        Bucle.Add(new Bucla(loopType, c, dbObjIds.ToList()));
    }
    public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
    {
        var c = new Cale { Inchisa = true };
        for (int i = 0; i < vertices.Count; i++) c.Adauga(new Point3d(vertices[i].X, vertices[i].Y, Elevation), i < bulges.Count ? bulges[i] : 0);
        Scrie();
        Bucle.Add(new Bucla(loopType, c, new()));
    }
    /// <summary>
    /// Empty in this stub; AutoCAD computes the hatch lines here.
    /// </summary>
    public void EvaluateHatch(bool underestimateNumLines) { }
    // outer loops minus the others (the first loop is outer when none is marked)
    public double Area
    {
        get
        {
            bool marcat = Bucle.Any(b => b.Exterior); double s = 0;
            for (int i = 0; i < Bucle.Count; i++) s += ((marcat ? Bucle[i].Exterior : i == 0) ? 1 : -1) * Math.Abs(Bucle[i].Drum.Arie);
            return s;
        }
    }
    public override Extents3d GeometricExtents => Extents3d.DinPuncte(Bucle.SelectMany(b => b.Drum.Extreme()));
    public override void TransformBy(Matrix3d m)
    {
        Bucle = Bucle.Select(b => new Bucla(b.Tip, b.Drum.Transforma(m), b.Ids)).ToList();
        Elevation = new Point3d(0, 0, Elevation).TransformBy(m).Z;
        PatternScale *= EntGeo.Scara(m); PatternAngle = EntGeo.Unghi(m, PatternAngle);
    }
}
