/*
 * Drives the deschide, fisiere, importa and harta_sub commands through Proba.Executa and checks
 * their JSON replies. It also checks that Bulina.Anunta, called from another thread, shows its
 * text in a visible form. Salveaza writes empty drawings to disk on the AutoCAD thread so that the
 * commands get real files to work with. Proba.Desen gives a new unsaved drawing. The fisiere test
 * first opens a saved drawing, so that drawing's folder is the one listed.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BriveTro.AutoCad.Tests;

/// <summary>deschide, fisiere, importa, harta_sub și Bulina.Anunta (Fisiere.cs, HartaSub.cs, Bulina.cs).</summary>
public class FisiereTests
{
    /// <summary>
    /// Creates an empty Database and saves it as a DWG in the given folder, inside Proba.PeFir, and
    /// returns the full path for use as "cale".
    /// </summary>
    static string Salveaza(string dosar, string nume)
    {
        string cale = Path.Combine(dosar, nume);
        // The using declaration disposes the database right after SaveAs, still inside the same
        // PeFir call.
        Proba.PeFir(() => { using var db = new Database(true, true); db.SaveAs(cale, DwgVersion.AC1032); });
        return cale;
    }

    [Fact]
    public void DeschideFaceDesenulActivSiNuIlDeschideDeDouaOri()
    {
        Proba.Desen();
        string cale = Salveaza(Proba.Dosar(), "al doilea.dwg");
        var r = Proba.Json(Proba.Executa("deschide", JsonCu("cale", cale)));
        Assert.Equal(true, r["deschis"]);
        Assert.Equal(false, r["era_deschis"]);
        Assert.Equal(cale, Proba.PeFir(() => AcApp.DocumentManager.MdiActiveDocument.Database.Filename));
        // The count is taken before Proba.Desen, and the check of n + 1 allows exactly one more
        // document, so the second deschide must switch to the open file instead of opening it
        // again.
        int n = Proba.PeFir(() => AcApp.DocumentManager.Count);
        Proba.Desen();
        Assert.Equal(true, Proba.Json(Proba.Executa("deschide", JsonCu("cale", cale)))["era_deschis"]);
        Assert.Equal(cale, Proba.PeFir(() => AcApp.DocumentManager.MdiActiveDocument.Database.Filename));
        Assert.Equal(n + 1, Proba.PeFir(() => AcApp.DocumentManager.Count));
    }

    [Fact]
    public void FisiereListeazaDosarulDesenuluiCuFiltruSiLimita()
    {
        string dosar = Proba.Dosar();
        string curent = Salveaza(dosar, "curent.dwg");
        // Only note.txt is missing from the expected list at the next check. The order there
        // ignores case: "plan etaj" comes before "Plan parter" because "etaj" sorts before
        // "parter".
        foreach (var f in new[] { "Plan parter.dxf", "plan etaj.pdf", "note.txt", "sablon.dwt" }) File.WriteAllText(Path.Combine(dosar, f), "x");
        Proba.Executa("deschide", JsonCu("cale", curent));
        var r = Proba.Json(Proba.Executa("fisiere", "{}"));
        Assert.Equal(dosar, r["dosar"]);
        Assert.Equal(new[] { "curent.dwg", "plan etaj.pdf", "Plan parter.dxf", "sablon.dwt" }, L(r, "fisiere").Select(f => (string)f["nume"]!));
        // "PLAN" matches both plan files regardless of case, and max 1 keeps one of them and sets
        // trunchiat.
        r = Proba.Json(Proba.Executa("fisiere", "{\"cauta\":\"PLAN\",\"max\":1}"));
        Assert.Single(L(r, "fisiere"));
        Assert.Equal(true, r["trunchiat"]);
        // The new drawing has never been saved, so fisiere has no folder to list and fails.
        Proba.Desen();
        Assert.Contains("nu e salvat", Eroare(() => Proba.Executa("fisiere", "{}")));
    }

    [Fact]
    public void ImportaRefuzaCeNuEDesenSiNumeleDeBlocGresit_FaraIntrebare()
    {
        Proba.Desen();
        string dosar = Proba.Dosar(), txt = Path.Combine(dosar, "note.txt");
        File.WriteAllText(txt, "x");
        Assert.Contains("nu e un desen AutoCAD", Eroare(() => Proba.Executa("importa", JsonCu("cale", txt))));
        // The name is built with JsonScriitor so that "<" is escaped correctly; the file is a real
        // drawing, so only the block name is refused.
        string json = new JsonScriitor().Obiect().Text("cale", Salveaza(dosar, "usa.dwg")).Text("nume", "a<b").GataObiect().ToString();
        Assert.Contains("nu e un nume de bloc valid", Eroare(() => Proba.Executa("importa", json)));
    }

    [Fact]
    public void HartaSubCereLocatieSiPuneGeomapmode()
    {
        var doc = Proba.Desen();
        Assert.Contains("geolocatie", Eroare(() => Proba.Executa("harta_sub", "{\"mod\":\"aerian\"}")));
        // Once the georef operation sets a coordinate system, hibrid is accepted, and it reads
        // back as GEOMAPMODE 3.
        Proba.Aplica("[{\"tip\":\"georef\",\"cod\":\"UTM84-35N\"}]");
        var r = Proba.Json(Proba.Executa("harta_sub", "{\"mod\":\"hibrid\"}"));
        Assert.Equal("hibrid", r["harta"]);
        Assert.Equal(3, Convert.ToInt32(Proba.PeFir(() => AcApp.GetSystemVariable("GEOMAPMODE"))));
        Assert.Equal(0.0, Proba.Json(Proba.Executa("harta_sub", "{\"mod\":\"oprit\"}"))["geomapmode"]);
    }

    [Fact]
    public void AnuntaDinAltFirAjungeLingaBulina()
    {
        Proba.PeFir(Bulina.Porneste);
        string text = "proba " + Guid.NewGuid();
        var fir = new Thread(() => Bulina.Anunta(text));
        fir.Start();
        fir.Join();
        bool vazut = false;
        // Polls up to 50 times, sleeping 100 ms after each check (about 5 s in all), for a visible
        // form with a Label holding the unique GUID text; the check runs on the AutoCAD thread via
        // PeFir.
        for (int i = 0; i < 50 && !vazut; i++, Thread.Sleep(100))
            vazut = Proba.PeFir(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Controls.OfType<Label>().Any(l => l.Text == text)));
        Assert.True(vazut);
    }
}
