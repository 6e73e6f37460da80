/*
 * Tests selecteaza, arata, marcheaza and sterge_marcaje on the drawing opened by Deschide. Screen
 * markers are read back by reflection from the non-public Tranzitorii list of the current
 * TransientManager. The view is read from the editor. Selection size is also checked through the
 * "selectie" value of the context command. The last tests clear markers with sterge_marcaje.
 */
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BriveTro.AutoCad.Tests;

/// <summary>Selecția, vederea și marcajele de pe ecran: selecteaza, arata, marcheaza, sterge_marcaje (pe proba.dxf).</summary>
public class MarcajeTests
{
    /// <summary>Ce e acum pe ecran: lista de tranzitorii a gazdei.</summary>
    static List<Drawable> Ecran() => Proba.PeFir(() =>
        ((List<Drawable>)typeof(TransientManager).GetField("Tranzitorii", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(TransientManager.CurrentTransientManager)!).ToList());

    /// <summary>
    /// Formats each marker as centre:radius:colour; Cast&lt;Circle&gt; throws if anything else is
    /// on screen, so this is used only where circles alone are expected.
    /// </summary>
    static string Cercuri() => string.Join(" ", Ecran().Cast<Circle>().Select(c => $"{c.Center.X},{c.Center.Y}:{c.Radius:0.##}:{c.ColorIndex}"));

    static ViewTableRecord Vedere() => Proba.PeFir(() => AcApp.DocumentManager.MdiActiveDocument.Editor.GetCurrentView());

    [Fact]
    public void Selecteaza_HandleSiCriteriu_AlegeSiFaceZoom()
    {
        Deschide();
        // Handle 40 plus everything on layer B gives 6 objects; the unknown ZZ is reported in
        // negasite instead of failing the call.
        var r = R("selecteaza", """{"handles":["40","ZZ"],"criteriu":{"strat":"B"}}""");
        Assert.Equal("6 ZZ True", r["selectate"] + " " + string.Join(",", (List<object?>)r["negasite"]!) + " " + r["zoom"]);
        Assert.Equal("linie=1 polilinie=1 cerc=1 mtext=1 cota=1", string.Join(" ", O(r, "pe_tip").Select(k => k.Key + "=" + k.Value)));
        Assert.Equal(6d, R("context")["selectie"]);
        // cutia 0..10000 × -1000..6000 încape pe înălțime (raport 1,6), cu 10 % margine
        var v = Vedere();
        // Worked: the centre is ((0+10000)/2, (-1000+6000)/2) = (5000, 2500), and the height is
        // 7000 × 1.1 = 7700.
        Assert.Equal("5000 2500 7700", $"{v.CenterPoint.X} {v.CenterPoint.Y} {Math.Round(v.Height, 6)}");
    }

    [Fact]
    public void Selecteaza_TipBlocFaraPotrivireSterseSiLayout()
    {
        Deschide();
        Assert.Equal("43", C(R("selecteaza", """{"criteriu":{"tip":"LWPOLYLINE"}}"""), "exemple", "handle"));
        // "usa" matches the block USA regardless of case; the example is reported as
        // handle:tip:bloc.
        Assert.Equal("48:bloc:USA", C(R("selecteaza", """{"criteriu":{"bloc":"usa"}}"""), "exemple", "handle", "tip", "bloc"));
        // nimic pe stratul cerut: straturile cu cercuri, ca sugestie
        var r = R("selecteaza", """{"criteriu":{"tip":"cerc","strat":"X"}}""");
        // With no match there is no zoom, and straturi_in_desen lists the layers that do hold
        // circles.
        Assert.Equal("0 False A,B", r["selectate"] + " " + r["zoom"] + " " + string.Join(",", (List<object?>)r["straturi_in_desen"]!));
        Assert.Equal(0d, R("context")["selectie"]);
        Proba.Aplica("""[{"tip":"sterge","handle":"40"}]""");
        // After deletion, 40 is reported as missing along with ZZ and 999, so only 41 is selected;
        // pe_tip is absent from this reply.
        r = R("selecteaza", """{"handles":["ZZ","999","40","41"]}""");
        Assert.Equal("1 ZZ,999,40", r["selectate"] + " " + string.Join(",", (List<object?>)r["negasite"]!));
        Assert.False(r.ContainsKey("pe_tip"));
        // în layout vederea nu se schimbă
        Proba.PeFir(() => { LayoutManager.Current.CurrentLayout = "Plansa 1"; });
        Assert.Equal(false, R("selecteaza", """{"handles":["41"]}""")["zoom"]);
    }

    [Fact]
    public void Selecteaza_AcelasiObiectDeDouaOri_SeNumaraOData()
    {
        Deschide();
        // The result is 5, the same as layer B alone: 42 is counted once even though it is listed
        // twice and also matches the criterion.
        Assert.Equal(5d, R("selecteaza", """{"handles":["42","42"],"criteriu":{"strat":"B"}}""")["selectate"]);
    }

    [Fact]
    public void Marcheaza_DouaCercuriPeElementPastreazaCuAdaugaSiSterge()
    {
        Deschide();
        Proba.Comenzi("sterge_marcaje", "{}");
        var r = R("marcheaza", """{"elemente":[{"handle":"44","nivel":"rosu"},{"handle":"45","nivel":"verde"},{"handle":"ZZ"}]}""");
        Assert.Equal("2 ZZ", r["marcate"] + " " + string.Join(",", (List<object?>)r["negasite"]!));
        // raza: 0,6 din latura extinderii, apoi +4 %
        Assert.Equal("7500,3000:1200:1 7500,3000:1248:1 8500,5000:600:3 8500,5000:624:3", Cercuri());
        // With adauga set, the four circles stay and two more are added; the unknown level "altul"
        // still marks the object.
        R("marcheaza", """{"elemente":[{"handle":"40","nivel":"altul"}],"adauga":true}""");
        Assert.Equal(6, Ecran().Count);
        R("marcheaza", """{"elemente":[{"handle":"40"}]}""");
        // Without adauga, earlier markers are replaced; for handle 40, 6000 = 0.6 × 10000, and
        // with no level the colour is 2.
        Assert.Equal("5000,0:6000:2 5000,0:6240:2", Cercuri());
        Assert.Equal("{\"sters\":true}", Proba.Comenzi("sterge_marcaje", "{}"));
        Assert.Empty(Ecran());
    }

    [Fact]
    public void Arata_ConturColoratSelectieSiEroareFaraHandles()
    {
        Deschide();
        R("marcheaza", """{"elemente":[{"handle":"44"}]}""");
        // " 40 " is trimmed to a valid handle.
        var r = R("arata", """{"handles":[" 40 ","ZZ"],"culoare":"verde"}""");
        Assert.Equal("1 ZZ", r["aratate"] + " " + string.Join(",", (List<object?>)r["negasite"]!));
        // marcajele vechi pleacă; conturul e o copie verde, groasă, desenul rămâne neatins
        var l = Assert.IsType<Line>(Assert.Single(Ecran()));
        Assert.Equal("0,0 10000,0 3 LineWeight100", $"{l.StartPoint.X},{l.StartPoint.Y} {l.EndPoint.X},{l.EndPoint.Y} {l.ColorIndex} {l.LineWeight}");
        // The drawing's own line is untouched; only the on-screen copy carries colour and
        // lineweight.
        Assert.Equal("40:ByLayer", C(R("linii", """{"strat":"A","max":1}"""), "linii", "handle", "culoare"));
        Assert.Equal(1d, R("context")["selectie"]);
        R("arata", """{"handles":["41"]}""");
        // Without culoare, the contour gets colour 1.
        Assert.Equal(1, Assert.IsType<Line>(Assert.Single(Ecran())).ColorIndex);
        foreach (var p in new[] { "{}", """{"handles":[" "]}""" })
            Assert.Contains("da `handles`", Eroare("arata", p));
        Proba.Comenzi("sterge_marcaje", "{}");
    }
}
