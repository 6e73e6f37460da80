using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BriveTro.AutoCad.Tests;

// Issue 6: deschide, fisiere, harta_sub and Bulina.Anunta.
public class FisiereTests
{
    static string Salveaza(string dosar, string nume)
    {
        string cale = Path.Combine(dosar, nume);
        Proba.PeFir(() => { using var db = new Database(true, true); db.SaveAs(cale, DwgVersion.AC1032); });
        return cale;
    }

    static string Cale(string cale) => "{\"cale\":\"" + cale.Replace("\\", "\\\\") + "\"}";

    [Fact]
    public void DeschideFaceDesenulActivSiNuIlDeschideDeDouaOri()
    {
        Proba.Desen();
        string cale = Salveaza(Proba.Dosar(), "al doilea.dwg");
        var r = Proba.Json(Proba.Executa("deschide", Cale(cale)));
        Assert.Equal(true, r["deschis"]);
        Assert.Equal(false, r["era_deschis"]);
        Assert.Equal(cale, Proba.PeFir(() => AcApp.DocumentManager.MdiActiveDocument.Database.Filename));
        int n = Proba.PeFir(() => AcApp.DocumentManager.Count);
        Proba.Desen();
        Assert.Equal(true, Proba.Json(Proba.Executa("deschide", Cale(cale)))["era_deschis"]);
        Assert.Equal(cale, Proba.PeFir(() => AcApp.DocumentManager.MdiActiveDocument.Database.Filename));
        Assert.Equal(n + 1, Proba.PeFir(() => AcApp.DocumentManager.Count));
    }

    [Fact]
    public void FisiereListeazaDosarulDesenuluiCuFiltruSiLimita()
    {
        string dosar = Proba.Dosar();
        string curent = Salveaza(dosar, "curent.dwg");
        foreach (var f in new[] { "Plan parter.dxf", "plan etaj.pdf", "note.txt", "sablon.dwt" }) File.WriteAllText(Path.Combine(dosar, f), "x");
        Proba.Executa("deschide", Cale(curent));
        var r = Proba.Json(Proba.Executa("fisiere", "{}"));
        Assert.Equal(dosar, r["dosar"]);
        var nume = ((List<object>)r["fisiere"]).Select(f => (string)((Dictionary<string, object>)f)["nume"]).ToList();
        Assert.Equal(new[] { "curent.dwg", "plan etaj.pdf", "Plan parter.dxf", "sablon.dwt" }, nume);
        r = Proba.Json(Proba.Executa("fisiere", "{\"cauta\":\"PLAN\",\"max\":1}"));
        Assert.Single((List<object>)r["fisiere"]);
        Assert.Equal(true, r["trunchiat"]);
        Proba.Desen();
        Assert.Contains("nu e salvat", Assert.ThrowsAny<Exception>(() => Proba.Executa("fisiere", "{}")).Message);
    }

    [Fact]
    public void HartaSubCereLocatieSiPuneGeomapmode()
    {
        var doc = Proba.Desen();
        Assert.Contains("geolocatie", Assert.ThrowsAny<Exception>(() => Proba.Executa("harta_sub", "{\"mod\":\"aerian\"}")).Message);
        var id = Proba.Json(Proba.Comenzi("modifica", "{\"operatii\":[{\"tip\":\"georef\",\"cod\":\"UTM84-35N\"}]}"))["propunere"];
        Proba.Executa("modifica", "{\"propunere\":\"" + id + "\",\"acord\":\"chat\"}");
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
        for (int i = 0; i < 50 && !vazut; i++, Thread.Sleep(100))
            vazut = Proba.PeFir(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Controls.OfType<Label>().Any(l => l.Text == text)));
        Assert.True(vazut);
    }
}
