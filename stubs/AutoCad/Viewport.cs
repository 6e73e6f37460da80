// Stand-in for AutoCAD's layout API (AutoCAD itself can't be had here): paper-space viewports,
// the layout manager and the plot settings validator with the "DWG To PDF.pc3" device.
using System.Collections.Specialized;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum PlotType { Extents = 1, Layout = 5 }
public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }
public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees270 = 3 }
public enum PlotPaperUnit { Millimeters = 1 }

/// <summary>A window on model space placed on a layout's paper.</summary>
public class Viewport : Entity
{
    bool on;
    public Point3d CenterPoint { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public Point2d ViewCenter { get; set; }
    public double ViewHeight { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public Point3d ViewTarget { get; set; }
    public bool Locked { get; set; }
    /// <summary>Paper units per model unit: Height / ViewHeight.</summary>
    public double CustomScale { get => ViewHeight > 0 ? Height / ViewHeight : 1; set => ViewHeight = Height / value; }

    /// <summary>Its order among the viewports of its layout (1 = the layout's own paper-space viewport).</summary>
    public int Number
    {
        get
        {
            if (Proprietar.O is not BlockTableRecord b) return 0;
            int n = 0;
            foreach (ObjectId id in b)
                if (id.O is Viewport v) { n++; if (ReferenceEquals(v, this)) return n; }
            return 0;
        }
    }

    /// <summary>Turning it on needs its layout to be the current one, as in AutoCAD.</summary>
    public bool On
    {
        get => on;
        set
        {
            if (value && !on && (Db == null || Db.CurrentSpaceId != Proprietar))
                throw new AcEx(ErrorStatus.NotApplicable, "viewport-ul se aprinde doar cu planșa lui curentă");
            on = value;
        }
    }

    public override Extents3d GeometricExtents =>
        new(new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, CenterPoint.Z),
            new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, CenterPoint.Z));

    public override void TransformBy(Matrix3d transform)
    {
        var c = CenterPoint.TransformBy(transform);
        double s = c.DistanceTo(new Point3d(CenterPoint.X + 1, CenterPoint.Y, CenterPoint.Z).TransformBy(transform));
        CenterPoint = c; Width *= s; Height *= s;
    }

    internal override string NumeDxf => "VIEWPORT";
}

/// <summary>The layouts of the working drawing.</summary>
public sealed class LayoutManager
{
    public static LayoutManager Current { get; } = new();
    static Database Db => Database.Lucru ?? throw new AcEx(ErrorStatus.NoActiveTransactions, "niciun desen de lucru");
    static DBDictionary Dictionar => (DBDictionary)Db.LayoutDictionaryId.O!;

    /// <summary>The current layout's name ("Model" in model space); setting it switches to that layout.</summary>
    public string CurrentLayout
    {
        get => ((Db.CurrentSpaceId.O as BlockTableRecord)?.LayoutId.O as Layout)?.LayoutName ?? "Model";
        set
        {
            var db = Db;
            var d = Dictionar;
            var l = d.Contains(value) ? (Layout)d.GetAt(value).O! : throw new AcEx(ErrorStatus.KeyNotFound, "layout-ul " + value);
            db.TileMode = l.ModelType;
            db.CurrentSpaceId = l.BlockTableRecordId;
        }
    }

    /// <summary>A new layout, last in tab order, with its own paper-space block.</summary>
    public ObjectId CreateLayout(string newName)
    {
        var db = Db;
        using var tr = db.TransactionManager.StartTransaction();
        var d = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForWrite);
        if (d.Contains(newName)) throw new AcEx(ErrorStatus.DuplicateKey, "layout-ul " + newName);
        int ordine = 0;
        foreach (DBDictionaryEntry e in d) ordine = Math.Max(ordine, ((Layout)e.Value.O!).TabOrder + 1);
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        int n = 0;
        while (bt.Has("*Paper_Space" + n)) n++;
        var btr = new BlockTableRecord { Name = "*Paper_Space" + n };
        var btrId = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);
        var l = new Layout(false) { LayoutName = newName, TabOrder = ordine, BlockTableRecordId = btrId };
        var id = d.SetAt(newName, l);
        tr.AddNewlyCreatedDBObject(l, true);
        btr.LayoutId = id;
        tr.Commit();
        return id;
    }
}

/// <summary>Checks and applies plot settings; the one device is "DWG To PDF.pc3".</summary>
public sealed class PlotSettingsValidator
{
    public static PlotSettingsValidator Current { get; } = new();
    internal const string Pdf = "DWG To PDF.pc3";
    internal const string A3 = "ISO_full_bleed_A3_(420.00_x_297.00_MM)";

    // ISO A0..A4, full bleed and with margins, each both ways
    static readonly string[] hartii = (
        from fel in new[] { "ISO_full_bleed_", "ISO_" }
        from f in new[] { ("A0", 1189, 841), ("A1", 841, 594), ("A2", 594, 420), ("A3", 420, 297), ("A4", 297, 210) }
        from d in new[] { (f.Item2, f.Item3), (f.Item3, f.Item2) }
        select string.Format(CultureInfo.InvariantCulture, "{0}{1}_({2:0.00}_x_{3:0.00}_MM)", fel, f.Item1, d.Item1, d.Item2)).ToArray();

    static void Hartie(PlotSettings ps, string media)
    {
        var m = Regex.Match(media, @"\((\d+\.\d+)_x_(\d+\.\d+)_MM\)");
        ps.Hartie = media;
        ps.Dimensiune = new Point2d(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
    {
        // Only "DWG To PDF.pc3" is accepted here; any other name throws. AutoCAD takes any plot
        // device configured on the machine.
        if (!string.Equals(plotDeviceName, Pdf, StringComparison.OrdinalIgnoreCase)) throw new AcEx(ErrorStatus.InvalidInput, "imprimanta " + plotDeviceName);
        var media = mediaName ?? (hartii.Contains(plotSet.CanonicalMediaName) ? plotSet.CanonicalMediaName : A3);
        if (!hartii.Contains(media)) throw new AcEx(ErrorStatus.InvalidInput, "hârtia " + mediaName);
        plotSet.Dispozitiv = Pdf;
        Hartie(plotSet, media);
    }

    /// <summary>
    /// The body is empty in this stub. In AutoCAD the call rereads the device and media lists; here
    /// those lists are fixed.
    /// </summary>
    public void RefreshLists(PlotSettings plotSet) { }

    /// <summary>
    /// This stub lists only the twenty ISO A0 to A4 sizes (two kinds, five sizes, two orientations)
    /// and returns an empty list for any other device. AutoCAD's "DWG To PDF.pc3" also offers ANSI,
    /// ARCH and other sizes.
    /// </summary>
    public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet)
    {
        var r = new StringCollection();
        if (plotSet.PlotConfigurationName == Pdf) r.AddRange(hartii);
        return r;
    }

    public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName)
    {
        if (!GetCanonicalMediaNameList(plotSet).Contains(mediaName)) throw new AcEx(ErrorStatus.InvalidInput, "hârtia " + mediaName);
        Hartie(plotSet, mediaName);
    }

    public void SetPlotType(PlotSettings plotSet, PlotType plotType) => plotSet.Tip = plotType;
    public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) => plotSet.ScaraStandard = useStandard;
    public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) => plotSet.TipScara = scaleType;
    public void SetPlotCentered(PlotSettings plotSet, bool isCentered) => plotSet.Centrat = isCentered;
    public void SetPlotPaperUnits(PlotSettings plotSet, PlotPaperUnit units) => plotSet.Unitati = units;
    public void SetPlotRotation(PlotSettings plotSet, PlotRotation rotationType) => plotSet.Rotatie = rotationType;
}
