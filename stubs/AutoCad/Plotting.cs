// Stand-in for AutoCAD's plotting API (AutoCAD itself can't be had here): the publish engine
// writes a one-page PDF (version 1.4, built by hand) of the layout's paper, with its lines,
// curves and texts drawn in black; a plotter driver is not rebuilt.
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.PlottingServices;

public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1 }
public enum MatchingPolicy { MatchEnabled = 2 }

public static class PlotFactory
{
    internal static bool Tipareste;
    public static ProcessPlotState ProcessPlotState => Tipareste ? ProcessPlotState.ForegroundPlotting : ProcessPlotState.NotPlotting;
    public static PlotEngine CreatePublishEngine() => new();
}

public sealed class PlotProgressDialog : IDisposable { public void Dispose() { } }
public sealed class PlotPageInfo : IDisposable { public void Dispose() { } }

public sealed class PlotInfo
{
    public ObjectId Layout { get; set; }
    public PlotSettings OverrideSettings { get; set; }
    internal PlotSettings ValidatedSettings { get; set; }
}

public sealed class PlotInfoValidator
{
    public MatchingPolicy MediaMatchingPolicy { get; set; }
    /// <summary>
    /// The media matching policy is ignored and no device or paper is checked, unlike AutoCAD's
    /// validator. The validated settings are just the override settings, or else the layout itself.
    /// </summary>
    public void Validate(PlotInfo info) =>
        info.ValidatedSettings = info.OverrideSettings ?? info.Layout.O as Layout ?? throw new AcEx(ErrorStatus.InvalidPlotInfo, "plotul n-are layout");
}

public sealed class PlotEngine : IDisposable
{
    PlotInfo? info;
    string? fisier;

    public void BeginPlot(PlotProgressDialog plotProgressDialog, object parameters) => PlotFactory.Tipareste = true;
    /// <summary>
    /// The copies, document name and plotToFile arguments are ignored, and output always goes to
    /// plotFileName. AutoCAD sends the plot to the device when plotToFile is false.
    /// </summary>
    public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string plotFileName)
    { info = plotInfo; fisier = plotFileName; }
    public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters) => info = plotInfo;
    public void BeginGenerateGraphics(object parameters) { }
    public void EndGenerateGraphics(object parameters) { }
    public void EndPage(object parameters) { }
    public void EndDocument(object parameters) { if (info != null && fisier != null) ScriePdf(info, fisier); }
    public void EndPlot(object parameters) => PlotFactory.Tipareste = false;
    public void Dispose() => PlotFactory.Tipareste = false;

    // Points along a curve (lines: the two ends), for drawing and for point-in-curve tests.
    internal static List<Point3d> Puncte(Curve c)
    {
        if (c is Line l) return [l.StartPoint, l.EndPoint];
        double a = c.StartParam, b = c.EndParam;
        int n = Math.Max(48, (int)((b - a) * 16));
        return Enumerable.Range(0, n + 1).Select(i => c.GetPointAtParameter(a + (b - a) * i / n)).ToList();
    }

    static void ScriePdf(PlotInfo info, string fisier)
    {
        var ps = info.ValidatedSettings ?? info.OverrideSettings ?? (PlotSettings)info.Layout.O!;
        var layout = info.Layout.O as Layout ?? throw new AcEx(ErrorStatus.InvalidPlotInfo);
        var db = layout.Db!;
        double w = ps.PlotPaperSize.X, h = ps.PlotPaperSize.Y;
        if (w <= 0 || h <= 0) (w, h) = (420, 297);
        if (ps.PlotRotation is PlotRotation.Degrees090 or PlotRotation.Degrees270) (w, h) = (h, w);
        // Plot area, plot scale, plot style, colours and lineweights from the settings are never
        // applied: every stroke is 0.1 mm black, and a model layout is always fitted to the
        // drawing extents.
        var c = new StringBuilder(F("{0} 0 0 {0} 0 0 cm 0.1 w 1 J 1 j\n", 72 / 25.4));
        if (layout.ModelType)
        {   // extents, fitted to the sheet and centred
            Point3d mn = db.Extmin, mx = db.Extmax;
            if (mn.X <= mx.X)
            {
                double s = Math.Min(w / Math.Max(mx.X - mn.X, 1e-9), h / Math.Max(mx.Y - mn.Y, 1e-9));
                double ox = (w - (mx.X - mn.X) * s) / 2, oy = (h - (mx.Y - mn.Y) * s) / 2;
                Deseneaza(c, db, db.ModelSpaceId, p => new Point3d(ox + (p.X - mn.X) * s, oy + (p.Y - mn.Y) * s, 0));
            }
        }
        else
        {
            Deseneaza(c, db, layout.BlockTableRecordId, p => p);
            // model space seen through each viewport that is on, clipped to it
            foreach (ObjectId id in (BlockTableRecord)layout.BlockTableRecordId.O!)
                if (id.O is Viewport { On: true } v && v.Number != 1)
                {
                    double s = v.CustomScale;
                    c.Append(F("q {0} {1} {2} {3} re W n\n", v.CenterPoint.X - v.Width / 2, v.CenterPoint.Y - v.Height / 2, v.Width, v.Height));
                    Deseneaza(c, db, db.ModelSpaceId, p => new Point3d(v.CenterPoint.X + (p.X - v.ViewCenter.X) * s, v.CenterPoint.Y + (p.Y - v.ViewCenter.Y) * s, 0));
                    c.Append("Q\n");
                }
        }
        var pagina = F("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>", w * 72 / 25.4, h * 72 / 25.4);
        string[] obiecte =
        [
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", pagina,
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {c.Length} >>\nstream\n{c}endstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var pozitii = new List<int>();
        for (int i = 0; i < obiecte.Length; i++) { pozitii.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{obiecte[i]}\nendobj\n"); }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {obiecte.Length + 1}\n0000000000 65535 f \n");
        foreach (var p in pozitii) pdf.Append($"{p:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {obiecte.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fisier))!);
        File.WriteAllBytes(fisier, Encoding.GetEncoding("iso-8859-1").GetBytes(pdf.ToString()));
    }

    // The visible entities of a block (nested references and their attributes included), mapped to paper mm.
    static void Deseneaza(StringBuilder c, Database db, ObjectId bloc, Func<Point3d, Point3d> f)
    {
        if (bloc.O is not BlockTableRecord btr) return;
        foreach (ObjectId id in btr)
        {
            // Layers marked not to plot are still drawn here, while AutoCAD leaves them out of a
            // plot; only layers that are off or frozen are skipped.
            if (id.O is not Entity e || e.LayerId.O is LayerTableRecord { IsOff: true } or LayerTableRecord { IsFrozen: true }) continue;
            switch (e)
            {
                case Curve cv:
                    try
                    {
                        var v = Puncte(cv).Select(f).ToList();
                        c.Append(F("{0} {1} m\n", v[0].X, v[0].Y));
                        foreach (var p in v.Skip(1)) c.Append(F("{0} {1} l\n", p.X, p.Y));
                        c.Append("S\n");
                    }
                    catch { }
                    break;
                case AttributeDefinition: break;
                case DBText t: Text(c, t.TextString, t.Position, t.Height, t.Rotation, f); break;
                case MText m:
                    var linii = m.Text.Split('\n');
                    for (int i = 0; i < linii.Length; i++)
                        Text(c, linii[i].TrimEnd('\r'), new Point3d(m.Location.X, m.Location.Y - m.TextHeight * (1 + 1.6 * i), 0), m.TextHeight, m.Rotation, f);
                    break;
                case BlockReference br:
                    var t0 = br.BlockTransform;
                    Deseneaza(c, db, br.BlockTableRecord, p => f(p.TransformBy(t0)));
                    foreach (ObjectId a in br.AttributeCollection)
                        if (a.O is AttributeReference { Invisible: false, IsErased: false } ar) Text(c, ar.TextString, ar.Position, ar.Height, ar.Rotation, f);
                    break;
            }
        }
    }

    static void Text(StringBuilder c, string s, Point3d p, double h, double rot, Func<Point3d, Point3d> f)
    {
        if (string.IsNullOrEmpty(s) || h <= 0) return;
        Point3d a = f(p), b = f(new Point3d(p.X + h * Math.Cos(rot), p.Y + h * Math.Sin(rot), p.Z));
        double m = a.DistanceTo(b), cos = (b.X - a.X) / m, sin = (b.Y - a.Y) / m;
        var t = new StringBuilder();
        foreach (var ch in s) t.Append(ch is '(' or ')' or '\\' ? "\\" + ch : ch > 255 ? "?" : ch.ToString());
        // All text is set in Helvetica whatever its text style, unlike AutoCAD, which draws with
        // the style's font.
        c.Append(F("BT /F1 {0} Tf {1} {2} {3} {4} {5} {6} Tm (", m * 1.4, cos, sin, -sin, cos, a.X, a.Y)).Append(t).Append(") Tj ET\n");
    }

    static string F(string format, params object[] a) => string.Format(CultureInfo.InvariantCulture, format, a.Select(x => x is double d ? Math.Round(d, 4) : x).ToArray());
}
