// Stand-in for AutoCAD's plot settings and layouts (Autodesk.AutoCAD.DatabaseServices; AutoCAD itself can't be had here).
// The enums PlotType/StdScaleType/PlotRotation/PlotPaperUnit and PlotSettingsValidator live in Viewport.cs.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public class PlotSettings : DBObject
{
    // set by PlotSettingsValidator
    internal string Dispozitiv = "None";
    internal string Hartie = "ISO_A4_(297.00_x_210.00_MM)";
    internal Point2d Dimensiune = new(297, 210); // mm
    internal PlotRotation Rotatie;
    internal PlotType Tip;
    internal bool ScaraStandard = true;
    internal StdScaleType TipScara = StdScaleType.StdScale1To1;
    internal bool Centrat;
    internal PlotPaperUnit Unitati = PlotPaperUnit.Millimeters;

    public PlotSettings(bool modelType) { ModelType = modelType; Tip = modelType ? PlotType.Extents : PlotType.Layout; }
    public bool ModelType { get; internal set; }
    public string PlotConfigurationName => Dispozitiv;
    public string CanonicalMediaName => Hartie;
    public Point2d PlotPaperSize => Dimensiune;
    public PlotRotation PlotRotation => Rotatie;

    // copies the plot settings only (not the layout's own data)
    public override void CopyFrom(RXObject other) =>
        Instantanee.Copiaza(other as PlotSettings ?? throw new Exception(ErrorStatus.WrongObjectType), this, typeof(PlotSettings));
}

public class Layout : PlotSettings
{
    internal Layout(bool modelType) : base(modelType) { }
    public string LayoutName { get; internal set; } = "";
    public int TabOrder { get; internal set; }
    public ObjectId BlockTableRecordId { get; internal set; }

    // Gives a paper layout its own paper-space viewport (Number 1), sized to the paper.
    public void Initialize()
    {
        if (ModelType) return;
        if (BlockTableRecordId.O is not BlockTableRecord btr || Db == null) throw new Exception(ErrorStatus.NotInDatabase);
        if (btr.Cast<ObjectId>().Any(i => i.O is Viewport)) return;
        bool rotit = Rotatie is PlotRotation.Degrees090 or PlotRotation.Degrees270;
        double l = rotit ? Dimensiune.Y : Dimensiune.X, h = rotit ? Dimensiune.X : Dimensiune.Y;
        var vp = new Viewport { CenterPoint = new Point3d(l / 2, h / 2, 0), Width = l, Height = h, ViewCenter = new Point2d(l / 2, h / 2), ViewHeight = h };
        vp.SetDatabaseDefaults(Db);
        btr.AppendEntity(vp);
        Db.TranzactieCurenta?.AddNewlyCreatedDBObject(vp, true);
    }
}
