/*
 * Tests for ia_planse: it exports each requested sheet as a PDF on that sheet's paper, or the
 * Model on A3, or the whole drawing as one DXF or DWG, and it reports errors. Hartie reads the
 * PDF's MediaBox as text and turns it into "WxH" in millimetres, so paper sizes compare as plain
 * strings. The DXF/DWG test reads each exported file back into a separate database and lists its
 * model-space entities.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;

namespace BriveTro.AutoCad.Tests;

/// <summary>ia_planse: planșele ca PDF (pe hârtia planșei), desenul ca DXF/DWG, și erorile.</summary>
public class PlanseTests
{
    /// <summary>Hârtia PDF-ului în mm (MediaBox e în puncte).</summary>
    static string Hartie(string pdf)
    {
        // MediaBox is given in points, at 72 per inch; for example, 1190.55 pt × 25.4 / 72 ≈ 420
        // mm.
        var m = Regex.Match(File.ReadAllText(pdf), @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]");
        // Groups 1 and 2 are width and height; they are parsed with the invariant culture because
        // the PDF uses a dot as the decimal separator.
        return string.Join("x", new[] { 1, 2 }.Select(i => Math.Round(double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) * 25.4 / 72)));
    }

    [Fact]
    public void Pdf_UnFisierPePlansaCeruta_PeHartiaEi_SiModelulPeA3()
    {
        Proba.Desen();
        Proba.Aplica("""[{"tip":"plansa","nume":"P1","format":"A2"},{"tip":"linie","x1":0,"y1":0,"x2":100,"y2":50}]""");
        // "p1" still finds sheet P1, so name matching ignores case; the missing "Nu" goes into
        // erori instead of failing the whole call.
        var r = Proba.Json(Proba.Executa("ia_planse", """{"planse":["p1","Nu"]}"""));
        var f = Assert.Single(L(r, "fisiere"));
        Assert.Equal("P1", f["nume"]);
        string cale = (string)f["cale"]!;
        Assert.StartsWith("%PDF", File.ReadAllText(cale));
        // Sheet P1 was created as A2, so its PDF is 594×420 mm, landscape.
        Assert.Equal("594x420", Hartie(cale));
        Assert.Equal(new object[] { "Nu: nu exista in desen" }, (List<object?>)r["erori"]!);
        // The export leaves the current layout on Model.
        Assert.Equal("Model", Proba.PeFir(() => LayoutManager.Current.CurrentLayout));
        // cu `model`, doar Modelul, pe A3
        f = Assert.Single(L(Proba.Json(Proba.Executa("ia_planse", """{"format":"pdf","model":true,"planse":["P1"]}""")), "fisiere"));
        // With model set, only the Model is exported, even though planse still names P1, and it
        // goes on A3 (420×297).
        Assert.Equal("Model", f["nume"]);
        Assert.Equal("420x297", Hartie((string)f["cale"]!));
    }

    [Fact]
    public void DxfSiDwg_SeRedeschidCuEntitatileDesenului()
    {
        Proba.Desen();
        Proba.Aplica("""[{"tip":"linie","x1":1,"y1":2,"x2":30,"y2":40},{"tip":"text_nou","text":"CAMERA","x":5,"y":5,"inaltime":2}]""");
        // The format is matched regardless of case, while the file extension always comes out in
        // lower case.
        foreach (var fmt in new[] { "DXF", "dwg" })
        {
            string cale = (string)Assert.Single(L(Proba.Json(Proba.Executa("ia_planse", "{\"format\":\"" + fmt + "\"}")), "fisiere"))["cale"]!;
            Assert.Equal("." + fmt.ToLowerInvariant(), Path.GetExtension(cale));
            // The output folder holds only the one exported file.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(cale)!));
            string ce = Proba.PeFir(() =>
            {
                // A database built without a default drawing and without a document, so only the
                // exported file's contents are read.
                using var db = new Database(false, true);
                if (fmt == "dwg") db.ReadDwgFile(cale, FileOpenMode.OpenForReadAndAllShare, true, "");
                else db.DxfIn(cale, null);
                using var tr = db.TransactionManager.StartTransaction();
                // Unknown entity types are listed by class name, so any extra entity in model
                // space makes the comparison fail.
                return string.Join(";", ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    .Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead) switch
                    {
                        Line l => $"L {l.StartPoint.X},{l.StartPoint.Y} {l.EndPoint.X},{l.EndPoint.Y}",
                        DBText t => "T " + t.TextString,
                        var o => o.GetType().Name,
                    }));
            });
            Assert.Equal("L 1,2 30,40;T CAMERA", ce);
        }
    }

    [Fact]
    public void FormatNecunoscut_SiTiparireInCurs_DauEroare()
    {
        Proba.Desen();
        Assert.Contains("pdf, dxf sau dwg", Eroare(() => Proba.Executa("ia_planse", """{"format":"xls"}""")));
        using var eng = PlotFactory.CreatePublishEngine();
        // Starting a plot on a publish engine keeps plotting busy, so ia_planse is refused; the
        // using declaration releases the engine when the test ends.
        eng.BeginPlot(null, null);
        Assert.Contains("tipareste deja", Eroare(() => Proba.Executa("ia_planse", "{}")));
    }
}
