/*
 * Checks the drawing-reading commands against the shared proba.dxf opened by Deschide, and against
 * fresh drawings built with modifica. The expected handles, areas and lengths follow from
 * proba.dxf's content. Numbers parsed from the JSON are doubles, and areas and lengths are rounded
 * to four decimals. The last test saves proba.dxf as a DWG and checks that reading it back gives
 * identical output.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BriveTro.AutoCad.Tests;

/// <summary>Citirile desenului (Desen.cs, PlanseDetalii.cs) pe proba.dxf și pe entități făcute cu modifica.</summary>
public class DesenTests
{
    /// <summary>
    /// Boxes the doubles as objects, so Assert.Equal can compare them item by item with the
    /// List&lt;object?&gt; values parsed from JSON.
    /// </summary>
    static object[] Nr(params double[] v) => v.Cast<object>().ToArray();

    [Fact]
    public void Context_DesenulDeschisLayoutulSiDesenulGol()
    {
        Deschide();
        var r = R("context");
        // proba.dxf opens as saved, in millimetres, in model space, with layer 0 current.
        Assert.Equal("proba.dxf True mm Model 0", string.Join(" ", r["fisier"], r["salvat"], r["unitati"], r["spatiu"], r["strat_curent"]));
        var e = O(r, "extindere");
        // The model extents run from (0,-1000) to (10000,6000).
        Assert.Equal(Nr(0, -1000, 10000, 6000), ((List<object?>)e["min"]!).Concat((List<object?>)e["max"]!));
        // The layout switch runs through PeFir, the same helper the other tests use to reach the
        // AutoCAD API.
        Proba.PeFir(() => { LayoutManager.Current.CurrentLayout = "Plansa 1"; });
        r = R("context");
        // After the switch, spaces reports the paper layout and model is false.
        Assert.Equal("Plansa 1 False", r["spatiu"] + " " + r["model"]);
        Proba.Desen();
        r = R("context");
        Assert.Equal(false, r["salvat"]);
        // An empty new drawing is unsaved and has no extents, so the extindere key is left out
        // entirely.
        Assert.False(r.ContainsKey("extindere"));
    }

    [Fact]
    public void Straturi_EntitatiDinToateSpatiileSiCuloareRgb()
    {
        Deschide();
        // stratul 0 are cele două viewporturi din „Plansa 1”
        Assert.Equal("0:7:2 A:1:5 B:5:5", C(R("straturi"), "straturi", "nume", "culoare", "entitati"));
        Proba.Desen();
        // "#FF8000" is read as hex pairs: FF = 255, 80 = 128, 00 = 0. A true-colour layer has no
        // colour index.
        Proba.Aplica("""[{"tip":"setare","sectiune":"straturi","actiune":"creeaza","nume":"RGB","culoare":"#FF8000"}]""");
        Assert.Equal("0:7:- RGB:-:255,128,0", C(R("straturi"), "straturi", "nume", "culoare", "culoare_rgb"));
    }

    [Fact]
    public void Blocuri_InserareaCuAtributulSiCutia()
    {
        Deschide();
        var r = R("blocuri", "{\"geometrie\":true}");
        // Insert 48 of block USA sits at (3000,0) on layer A, with no rotation.
        Assert.Equal("48:USA:Model:A:3000:0:0", C(r, "blocuri", "handle", "bloc", "spatiu", "strat", "x", "y", "rotatie_grade"));
        var b = L(r, "blocuri")[0];
        Assert.Equal("U1", O(b, "atribute")["NUMAR"]);
        var cutie = O(b, "cutie_bloc");
        // The box spans 0 to 900 in x and y, while the insert is at x 3000. So cutie_bloc is given
        // in the block definition's own coordinates, not in model space.
        Assert.Equal(Nr(0, 900, 0, 900), ((List<object?>)cutie["x"]!).Concat((List<object?>)cutie["y"]!));
    }

    [Fact]
    public void Polilinii_ArieSiPerimetrulCuArcul()
    {
        Deschide();
        var r = R("polilinii");
        // Polyline 43 is a 4000 by 3000 rectangle whose top side is a bulge-1 half circle of
        // radius 2000. Area: 12000000 + π·2000²/2 = 18283185.3072. Perimeter: 4000 + 3000 + 3000 +
        // π·2000 = 16283.1853. The circles have radii 1000 and 500.
        Assert.Equal("43:polilinie:18283185.3072:16283.1853 44:cerc:3141592.6536:6283.1853 45:cerc:785398.1634:3141.5927",
            C(r, "polilinii", "handle", "tip", "arie", "perimetru"));
        // The total is the sum of the three areas: 18283185.3072 + 3141592.6536 + 785398.1634.
        Assert.Equal(22210176.1242, r["arie_totala"]);
        var p = L(R("polilinii", "{\"cu_varfuri\":true,\"strat\":\"B\"}"), "polilinii")[0];
        // The only bulge, 1, is on the third segment: the arc that bulges up to y 6000.
        Assert.Equal(Nr(0, 0, 1, 0), (List<object?>)p["bombari"]!);
    }

    [Fact]
    public void Texte_TextSiMText()
    {
        Deschide();
        // The MText keeps its line break as "\n".
        Assert.Equal("46:text:CAMERA 1:1500:2000:250 47:mtext:Suprafata\nutila:6000:5500:200",
            C(R("texte"), "texte", "handle", "tip", "text", "x", "y", "inaltime"));
    }

    [Fact]
    public void Cote_ValoareaSiPunctele()
    {
        Deschide();
        var c = L(R("cote"), "cote").Single();
        Assert.Equal("4A AlignedDimension 10000", string.Join(" ", c["handle"], c["tip"], c["valoare"]));
        Assert.Equal(Nr(0, 0, 10000, 0), ((List<object?>)c["puncte"]!).SelectMany(x => (List<object?>)x!));
    }

    [Fact]
    public void Layouturi_ViewporturileFaraCelAlHartiei()
    {
        Deschide();
        var r = R("layouturi");
        Assert.Equal("Model", r["curent"]);
        // Plansa 1 counts one viewport. Its paper-space viewport is left out, although it is one
        // of the two viewports on layer 0.
        Assert.Equal("Model:0:True:0 Plansa 1:1:False:1", C(r, "layouturi", "nume", "ordine", "model", "viewporturi"));
    }

    [Fact]
    public void PlanseDetalii_Plansa1_A3LaScara1La40()
    {
        Deschide();
        var r = R("planse_detalii");
        Assert.Equal("Plansa 1:420:297:A3:1", C(r, "planse", "nume", "latime_mm", "inaltime_mm", "format", "numar_desene"));
        var d = L(L(r, "planse")[0], "desene").Single();
        // The model window runs from (-1000,-1000) to (11000,7000): 12000 by 8000 model units,
        // which is 300 by 200 at 1:40.
        Assert.Equal("51 1:40 True True", string.Join(" ", d["handle"], d["scara"], d["blocat"], d["vedere_de_sus"]));
        Assert.Equal(Nr(-1000, -1000, 11000, 7000), ((List<object?>)d["fereastra_model"]!).SelectMany(x => (List<object?>)x!));
    }

    [Fact]
    public void Cantitati_PeStraturiSiBlocuri()
    {
        Deschide();
        var r = R("cantitati");
        // B's closed area is polyline 43 plus the small circle: 18283185.3072 + 785398.1634 =
        // 19068583.4706. A's is the 1000-radius circle. A's length is 10000 + 6000 + 6283.1853.
        Assert.Equal("A:5:22283.1853:1:3141592.6536:1 B:5:25424.778:2:19068583.4706:0",
            C(r, "straturi", "strat", "entitati", "lungime", "inchise", "arie_inchise", "blocuri"));
        Assert.Equal("USA:A:1", C(r, "blocuri", "nume", "strat", "bucati"));
    }

    [Fact]
    public void Linii_LungimeMijlocSiBombari()
    {
        Deschide();
        var r = R("linii");
        Assert.Equal("40:linie:10000:False 41:linie:6000:False 42:linie:6000:False 43:polilinie:16283.1853:True 44:cerc:6283.1853:True 45:cerc:3141.5927:True",
            C(r, "linii", "handle", "tip", "lungime", "inchisa"));
        var p = L(r, "linii")[3];
        // mijloc is the point halfway along the length, 8141.5927. Past the 4000 and 3000 straight
        // sides, that is 1141.5927 along the arc, an angle of 0.5708 rad from its centre
        // (3000,4000): (3000 + 2000·cos, 4000 + 2000·sin) = (4682.942, 5080.6046).
        Assert.Equal(Nr(4682.942, 5080.6046), (List<object?>)p["mijloc"]!);
        Assert.Equal(Nr(1000, 1000, 5000, 6000), (List<object?>)p["bbox"]!);
        Assert.Equal(Nr(0, 0, 1, 0), (List<object?>)p["bombari"]!);
    }

    [Fact]
    public void TexteToate_AtributulVizibil()
    {
        Deschide();
        // Only the attribute's text is listed here. Text 46 and MText 47 are returned by texte,
        // not texte_toate.
        Assert.Equal("48:atribut:U1:3450:300:150", C(R("texte_toate"), "texte", "handle", "tip", "text", "x", "y", "inaltime"));
    }

    [Fact]
    public void Filtre_StratCautaValoareNumeSiMax()
    {
        Deschide();
        // The layer filter ignores case: "b" finds B's polylines 43 and 45.
        Assert.Equal("43 45", C(R("polilinii", "{\"strat\":\"b\"}"), "polilinii", "handle"));
        // max 0 still returns the first polyline and sets trunchiat.
        var r = R("polilinii", "{\"max\":0}");
        Assert.Equal("43 True", C(r, "polilinii", "handle") + " " + r["trunchiat"]);
        Assert.Equal("46", C(R("texte", "{\"cauta\":\"camera\"}"), "texte", "handle"));
        // ±0,5 %: 10040 (0,4 %) prinde cota de 10000, "9940" (0,6 %) nu
        Assert.Equal("4A", C(R("cote", "{\"valoare\":10040}"), "cote", "handle"));
        // The dimension value may also be given as a string.
        Assert.Empty(L(R("cote", "{\"valoare\":\"9940\"}"), "cote"));
        // The name filter matches a part of the block name, "us" in USA.
        Assert.Equal("48", C(R("blocuri", "{\"nume\":\"us\",\"doar_cu_atribute\":true}"), "blocuri", "handle"));
        Assert.Empty(L(R("blocuri", "{\"nume\":\"x\"}"), "blocuri"));
        r = R("linii", "{\"max\":2}");
        Assert.Equal("40 41 True", C(r, "linii", "handle") + " " + r["trunchiat"]);
    }

    [Fact]
    public void DoarSelectia_CitesteNumaiCeEAles()
    {
        Deschide();
        Proba.Comenzi("selecteaza", "{\"handles\":[\"43\",\"46\",\"48\"],\"zoom\":false}");
        const string d = "{\"doar_selectia\":true}";
        // Only the selected handles 43, 46 and 48 are read. The circles and lines on the same
        // layers are ignored.
        Assert.Equal("43", C(R("polilinii", d), "polilinii", "handle"));
        Assert.Equal("48", C(R("blocuri", d), "blocuri", "handle"));
        Assert.Equal("43", C(R("linii", d), "linii", "handle"));
        Assert.Equal("48:U1", C(R("texte_toate", d), "texte", "handle", "text"));
        // The selected text 46 and insert 48 are on A, and polyline 43 is on B.
        Assert.Equal("A:2:1 B:1:0", C(R("cantitati", d), "straturi", "strat", "entitati", "blocuri"));
    }

    [Fact]
    public void PoliliniaInchisaPrinCapete_SiStratulLiniilor()
    {
        Proba.Desen();
        Proba.Aplica("""
            [{"tip":"strat_nou","nume":"A-PERETI"},
             {"tip":"polilinie","puncte":[[0,0],[10,0],[10,10],[0,0]],"inchisa":false,"strat":"A-PERETI"},
             {"tip":"polilinie","puncte":[[0,0],[20,0],[30,5]],"inchisa":false}]
            """);
        // capetele confundate o fac închisă, cu arie; cea deschisă apare doar cu doar_inchise=false, fără arie
        Assert.Equal("A-PERETI:True:50:34.1421", C(R("polilinii"), "polilinii", "strat", "inchisa", "arie", "perimetru"));
        // The closed triangle has area 10 × 10 / 2 = 50 and perimeter 10 + 10 + 14.1421.
        Assert.Equal("True:50 False:-", C(R("polilinii", "{\"doar_inchise\":false}"), "polilinii", "inchisa", "arie"));
        // strat matches part of a layer name.
        Assert.Equal("A-PERETI", C(R("linii", "{\"strat\":\"pereti\"}"), "linii", "strat"));
        // The names in straturi must match whole, though case is ignored.
        Assert.Empty(L(R("linii", "{\"straturi\":[\"pereti\"]}"), "linii"));
        Assert.Equal("A-PERETI", C(R("linii", "{\"straturi\":[\"a-pereti\"]}"), "linii", "strat"));
    }

    [Fact]
    public void TexteToate_CeluleIndicatiiCautaSiMax()
    {
        Proba.Desen();
        Proba.Aplica("""
            [{"tip":"tabel","x":100,"y":100,"randuri":[["Nr","Nume"],["1","Usa"]],"titlu":"Tablou"},
             {"tip":"mleader","text":"Nota A","x":50,"y":50,"sageti":[[40,40],[60,40]]},
             {"tip":"text_nou","text":"Camera","x":5,"y":5,"inaltime":2}]
            """);
        // Only the MLeader contains "nota". Its two arrow points come back as given.
        var m = L(R("texte_toate", "{\"cauta\":\"nota\"}"), "texte").Single();
        Assert.Equal(Nr(40, 40, 60, 40), ((List<object?>)m["sageti"]!).SelectMany(x => (List<object?>)x!));
        Assert.Equal("Usa:116.875:87.5", C(R("texte_toate", "{\"cauta\":\"USA\"}"), "texte", "text", "x", "y"));
        Assert.Empty(L(R("texte_toate", "{\"cauta\":\"camera\"}"), "texte"));   // textul simplu e la `texte`
        var r = R("texte_toate", "{\"max\":2}");
        // Cells are listed in table order, title first. With max 2 the list stops after "Tablou"
        // and the header "Nr", and trunchiat is set.
        Assert.Equal("Tablou Nr True", C(r, "texte", "text") + " " + r["trunchiat"]);
    }

    [Fact]
    public void ProbaDxf_SalvataCaDwgSiRedeschisa_DaAcelesiRezultate()
    {
        Deschide();
        const string pl = "{\"cu_varfuri\":true,\"doar_inchise\":false}", bl = "{\"geometrie\":true}";
        string p0 = Proba.Comenzi("polilinii", pl), b0 = Proba.Comenzi("blocuri", bl);
        string cale = Path.Combine(Proba.Dosar(), "copie.dwg");
        // AC1032 is the DWG format of AutoCAD 2018.
        Proba.PeFir(() => AcApp.DocumentManager.MdiActiveDocument.Database.SaveAs(cale, DwgVersion.AC1032));
        Deschide(cale);
        // The reopened document is the saved DWG, so the comparisons below read from the DWG and
        // not from proba.dxf.
        Assert.Equal(cale, Proba.PeFir(() => AcApp.DocumentManager.MdiActiveDocument.Name));
        Assert.Equal(p0, Proba.Comenzi("polilinii", pl));
        Assert.Equal(b0, Proba.Comenzi("blocuri", bl));
    }
}
