/*
 * Each modifica operation group is proposed and applied with consent from the chat, then read back
 * through read commands. The groups are layers, texts, curves, blocks, the sketch, annotations,
 * and mirror and scale. The last three tests cover the rules. Empty or wrong lists are refused
 * with every error gathered in one message. Consent through Accepta works once and only on the
 * same drawing. A failing operation or a locked layer leaves the drawing unchanged.
 */
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;

namespace BriveTro.AutoCad.Tests;

/// <summary>modifica: fiecare grup de operații propus și aplicat cu acordul din chat, citit înapoi prin
/// comenzile de citire; apoi regulile propunerii și ale aplicării (Modificari.cs).</summary>
public class ModificariTests
{
    /// <summary>
    /// Joins each layer whose name starts with the prefix as nume:pornit:blocat:culoare:entitati,
    /// separated by spaces.
    /// </summary>
    static string Straturi(string prefix) => string.Join(" ", L(R("straturi"), "straturi").Where(s => ((string)s["nume"]!).StartsWith(prefix))
        .Select(s => string.Join(":", s["nume"], s["pornit"], s["blocat"], s["culoare"], s["entitati"])));

    [Fact]
    public void Straturi_NouStareSiMutarePeStrat()
    {
        Proba.Desen();
        // H(r, i) gives the handles produced by operation i of the applied list.
        string h = H(Proba.Aplica("""[{"tip":"linie","x1":0,"y1":0,"x2":10,"y2":0}]"""), 0)[0];
        // the layer made earlier in the same list, named in other case; handle in lower case
        Proba.Aplica($$"""
            [{"tip":"strat_nou","nume":"ZID","culoare":300},
             {"tip":"strat","handle":"{{h.ToLowerInvariant()}}","strat":"zid"},
             {"tip":"strat_stare","nume":"ZID","pornit":false,"blocat":true}]
            """);
        // Colour 300 is read back as 255; the layer is off and locked, and it holds the one moved
        // line.
        Assert.Equal("ZID:False:True:255:1", Straturi("ZID"));
    }

    [Fact]
    public void Texte_TextAtributTextNouSiMText()
    {
        Deschide();
        var r = Proba.Aplica("""
            [{"tip":"text","handle":"46","text":"CAMERA 2"},
             {"tip":"text","handle":"47","text":"a{b}\\c"},
             {"tip":"atribut","handle":"48","eticheta":"numar","valoare":"U2"},
             {"tip":"text_nou","text":"NOU","x":5,"y":6,"inaltime":2.5,"rotatie_grade":90},
             {"tip":"mtext","text":"r1\\nr2","x":1,"y":2,"inaltime":3}]
            """);
        // Operation 1 edits handle 47, an MTEXT, through "text", so its change carries a warning
        // naming MTEXT.
        Assert.Contains("MTEXT", (string)L(r, "schimbari")[1]["atentie"]!);
        // Text edits return the same handles they were given.
        Assert.Equal(new[] { "46", "47" }, new[] { 0, 1 }.Select(i => H(r, i)[0]));
        string nou = H(r, 3)[0], mt = H(r, 4)[0];
        // Braces and the backslash in 47's text are kept as written. In the new MTEXT, the \n code
        // comes back as a line break, which the Replace calls turn into a space.
        Assert.Equal($"46:text:CAMERA 2:1500:2000:250:0 47:mtext:a{{b}}\\c:6000:5500:200:0 {nou}:text:NOU:5:6:2.5:90 {mt}:mtext:r1 r2:1:2:3:0",
            C(R("texte"), "texte", "handle", "tip", "text", "x", "y", "inaltime", "rotatie_grade").Replace("\r\n", " ").Replace("\n", " "));
        var b = Assert.Single(L(R("blocuri"), "blocuri"));
        // The tag "numar" is stored and read back as NUMAR.
        Assert.Equal("U2", O(b, "atribute")["NUMAR"]);
    }

    [Fact]
    public void Curbe_PoliliniiLiniiCercArcDreptunghiCotaParalelaHasura()
    {
        Proba.Desen();
        // x2 is given as the string "30" and is still accepted as a coordinate.
        var r = Proba.Aplica("""
            [{"tip":"polilinie","puncte":[[0,0],[10,0],[10,10]],"inchisa":false},
             {"tip":"linie","x1":0,"y1":20,"x2":"30","y2":20},
             {"tip":"cerc","x":50,"y":50,"raza":5},
             {"tip":"arc","x":0,"y":0,"raza":10,"unghi_start":0,"unghi_final":90},
             {"tip":"dreptunghi","x1":100,"y1":0,"x2":110,"y2":20},
             {"tip":"cota","x1":0,"y1":0,"x2":30,"y2":40}]
            """);
        string drept = H(r, 4)[0];
        var r2 = Proba.Aplica($$"""
            [{"tip":"strat_nou","nume":"ZID"},
             {"tip":"strat","handle":"{{H(r, 1)[0]}}","strat":"ZID"},
             {"tip":"paralela","handle":"{{H(r, 1)[0]}}","distanta":5,"parte":"stanga"},
             {"tip":"hasura","handle":"{{drept}}"}]
            """);
        var lin = L(R("linii"), "linii").ToDictionary(x => (string)x["handle"]!, x => x["tip"] + ":" + x["lungime"] + ":" + (x.TryGetValue("arie", out var a) ? a : "-"));
        // Worked: the polyline is 10 + 10 = 20 long. The circle of radius 5 has length 2π5 ≈
        // 31.4159 and area 25π ≈ 78.5398. The 90° arc of radius 10 is 5π ≈ 15.708. The 10 × 20
        // rectangle has perimeter 60 and area 200.
        Assert.Equal(new[] { "polilinie:20:-", "linie:30:-", "cerc:31.4159:78.5398", "arc:15.708:-", "polilinie:60:200" },
            new[] { 0, 1, 2, 3, 4 }.Select(i => lin[H(r, i)[0]]));
        // Offsetting the line from (0,20) to (30,20) by 5 to the left, seen along its direction,
        // moves it to y 25.
        Assert.Equal("linie 0 25 30 25", Linii()[H(r2, 2).Single()]);
        // fără `strat`, paralela rămâne pe stratul curbei din care a ieșit, nu pe cel curent
        Assert.Equal("ZID", L(R("linii"), "linii").Single(x => (string)x["handle"]! == H(r2, 2)[0])["strat"]);
        // The dimension from (0,0) to (30,40) measures 50, the hypotenuse of the 30-40 triangle.
        Assert.Equal("50", C(R("cote"), "cote", "valoare"));
        // The hatch of the 200-unit rectangle is counted on layer 0, while ZID holds no hatch.
        Assert.Equal("0:1:200 ZID:0:0", C(R("cantitati"), "straturi", "strat", "hasuri", "arie_hasuri"));
    }

    [Fact]
    public void Blocuri_InsereazaMutaSiSterge()
    {
        Deschide();
        var r = Proba.Aplica("""
            [{"tip":"bloc","nume":"USA","x":100,"y":200,"rotatie_grade":90,"atribute":{"numar":"U3"},"strat":"B"},
             {"tip":"muta","handle":"48","dx":10,"rotire_grade":90,"centru_x":3000,"centru_y":0},
             {"tip":"sterge","handles":["44","45"]}]
            """);
        string nou = H(r, 0)[0];
        var b = L(R("blocuri"), "blocuri").ToDictionary(x => (string)x["handle"]!,
            x => string.Join(":", x["bloc"], x["strat"], x["x"], x["y"], x["rotatie_grade"], x["scara_x"], O(x, "atribute")["NUMAR"]));
        Assert.Equal("USA:B:100:200:90:1:U3", b[nou]);
        // Handle 48 ends at (3010, 0) with rotation 90 and keeps layer A and attribute U1.
        Assert.Equal("USA:A:3010:0:90:1:U1", b["48"]);
        // Deleting 44 and 45 leaves no circle among the lines.
        Assert.DoesNotContain(Linii().Values, v => v.StartsWith("cerc"));
    }

    [Fact]
    public void Schita_PeretiUsaFereastraIncapereScaraGolText()
    {
        Proba.Desen();   // mm: 1 m = 1000
        Proba.Aplica("""
            [{"tip":"pereti","puncte":[[0,0],[4,0],[4,3],[0,3]]},
             {"tip":"usa","punct":[2,0]},
             {"tip":"fereastra","punct":[4,1.5]},
             {"tip":"incapere","punct":[2,1.5],"nume":"Living","numar":"1","puncte":[[0,0],[4,0],[4,3],[0,3]]},
             {"tip":"scara_forma","puncte":[[10,0],[13,0]]},
             {"tip":"gol_placa","puncte":[[20,0],[21,0],[21,1],[20,1]]},
             {"tip":"text_schita","text":"PARTER","punct":[2,-2]}]
            """);
        // 4 walls (outline + hatch); the door and the window each cut one into two
        Assert.Equal("A-FERESTRE:True:False:4:3 A-GOLURI:True:False:1:2 A-INCAPERI:True:False:2:2 A-PERETI:True:False:7:12 " +
                     "A-SCARI:True:False:6:13 A-TEXT:True:False:7:1 A-USI:True:False:3:2", Straturi("A-"));
        // The room label combines name and number, and the area is 4 × 3 = 12 m², written with a
        // comma and two decimals.
        Assert.Equal("A-INCAPERI:Living (1) A-INCAPERI:S = 12,00 m² A-TEXT:PARTER", C(R("texte"), "texte", "strat", "text"));
        // „interior”: pereții stau în conturul 4 × 3 m
        var bb = L(R("linii", """{"straturi":["A-PERETI"]}"""), "linii").Select(l => (List<object?>)l["bbox"]!).ToList();
        // The union of the wall bounding boxes is exactly the 4 × 3 m outline in millimetres.
        Assert.Equal("0 0 4000 3000", $"{bb.Min(b => b[0])} {bb.Min(b => b[1])} {bb.Max(b => b[2])} {bb.Max(b => b[3])}");
    }

    [Fact]
    public void Adnotari_LantCoteCotaNivelMLeaderTabel()
    {
        Proba.Desen();
        Proba.Aplica("""
            [{"tip":"lant_cote","puncte":[[0,0],[30,0],[30,40]]},
             {"tip":"cota_nivel","x":0,"y":50,"valoare":-0.5},
             {"tip":"mleader","text":"Beton","x":60,"y":60,"sageti":[[50,50],[55,40]]},
             {"tip":"tabel","titlu":"Tab","randuri":[["A","B"],["1"]],"x":100,"y":100}]
            """);
        // The chain through (0,0), (30,0) and (30,40) gives one dimension per segment: 30 and 40.
        Assert.Equal("30 40", C(R("cote"), "cote", "valoare"));
        // The level mark -0.5 becomes MTEXT "-0,50", with a comma and two decimals.
        Assert.Equal("mtext:-0,50", C(R("texte"), "texte", "tip", "text"));
        // texte_toate also lists the leader text and each table cell, including the title and the
        // short second row.
        Assert.Equal("mleader:Beton celula:Tab celula:A celula:B celula:1", C(R("texte_toate"), "texte", "tip", "text"));
        Assert.Equal(2, ((List<object?>)L(R("texte_toate"), "texte")[0]["sageti"]!).Count);
    }

    [Fact]
    public void OglindesteCuCopie_ScaleazaPeLoc()
    {
        Proba.Desen();
        string h = H(Proba.Aplica("""[{"tip":"linie","x1":1,"y1":0,"x2":10,"y2":0}]"""), 0)[0];
        var r = Proba.Aplica($$"""
            [{"tip":"oglindeste","handle":"{{h}}","axa":[[0,0],[0,1]],"copie":true},
             {"tip":"scaleaza","handle":"{{h}}","factor":2,"centru":[[0,0]]}]
            """);
        var l = Linii();
        Assert.Equal(2, l.Count);
        // Mirroring across the y axis turns (1,0)-(10,0) into a new line (-1,0)-(-10,0). The copy
        // was made before scaling, so it stays unscaled.
        Assert.Equal("linie -1 0 -10 0", l[H(r, 0).Single()]);
        Assert.Equal(new[] { h }, H(r, 1));
        // Scaling by 2 about the origin stays on the same handle: (1,0)-(10,0) becomes
        // (2,0)-(20,0).
        Assert.Equal("linie 2 0 20 0", l[h]);
    }

    [Fact]
    public void Propunerea_RefuzaListaGoalaSiListaCuOperatiiGresite()
    {
        Proba.Desen();
        // A missing operatii key and an empty list give exactly the same message.
        Assert.Equal("nicio operatie", Eroare(() => R("modifica", "{}")));
        Assert.Equal("nicio operatie", Eroare(() => R("modifica", """{"operatii":[]}""")));
        // Operations are numbered from 1, and every wrong one is reported in a single message:
        // freezing current layer 0, the unknown type, and the missing layer. The valid first
        // operation is not mentioned.
        string m = Eroare(() => Propune("""
            [{"tip":"linie","x1":0,"y1":0,"x2":1,"y2":0},
             {"tip":"strat_stare","nume":"0","inghetat":true},
             {"tip":"xyz"},
             {"tip":"linie","x1":0,"y1":0,"x2":1,"y2":0,"strat":"LIPSA"}]
            """));
        Assert.StartsWith("nu propun nimic, sint operatii gresite: operatia 2 (strat_stare): stratul curent nu se poate ingheta; " +
                          "operatia 3 (xyz): operatie necunoscuta „xyz” (strat, strat_nou,", m);
        // The unknown-type error lists the known types grouped by kind.
        Assert.Contains("cartus_completeaza; georef: georef; desen:", m);
        Assert.Contains("adnotari: lant_cote, cota_nivel, mleader, mtext, tabel); operatia 4 (linie): stratul „LIPSA” nu exista", m);
    }

    [Fact]
    public void Aplicarea_CereAcordDinChat_OSinguraData_PeAcelasiDesen()
    {
        Proba.Desen();
        string id = Propune("""[{"tip":"linie","x1":0,"y1":0,"x2":1,"y2":0}]""");
        // Sending the proposal id straight to modifica is refused; only the Accepta path applies
        // it.
        Assert.Contains("doar cu acordul din chat", Eroare(() => Proba.Executa("modifica", "{\"propunere\":\"" + id + "\"}")));
        Assert.True(JsonCititor.Bool(Accepta(id), "modificat"));
        Assert.Contains("nu mai e valabila", Eroare(() => Accepta(id)));
        string alt = Propune("""[{"tip":"linie","x1":0,"y1":0,"x2":1,"y2":0}]""");
        Proba.Desen();
        // This proposal was made on the previous drawing, so it is refused after Proba.Desen. The
        // empty Linii confirms nothing reached the new drawing.
        Assert.Contains("alt desen", Eroare(() => Accepta(alt)));
        Assert.Empty(Linii());
    }

    [Fact]
    public void Aplicarea_CarePicaSauAtingeUnStratBlocat_NuFaceNimic()
    {
        Proba.Desen();
        string h = H(Proba.Aplica("""[{"tip":"strat_nou","nume":"L"},{"tip":"linie","x1":0,"y1":0,"x2":10,"y2":0,"strat":"L"}]"""), 1)[0];
        // valid when proposed; the line is gone when muta reaches it
        string id = Propune($$"""[{"tip":"linie","x1":5,"y1":5,"x2":6,"y2":6},{"tip":"sterge","handle":"{{h}}"},{"tip":"muta","handle":"{{h}}","dx":1}]""");
        // sterge removes h before muta reaches it, so the whole list is rejected and even the new
        // line at (5,5) is not kept.
        Assert.StartsWith("nu s-a facut nimic (o operatie a picat", Eroare(() => Accepta(id)));
        Proba.Aplica("""[{"tip":"strat_stare","nume":"L","blocat":true}]""");
        id = Propune($$"""[{"tip":"linie","x1":5,"y1":5,"x2":6,"y2":6},{"tip":"muta","handle":"{{h}}","dy":3}]""");
        // muta on a line whose layer is now locked is refused, naming the locked layer.
        Assert.Contains("strat BLOCAT", Eroare(() => Accepta(id)));
        // Only the original line remains, with its handle unchanged, after both refused attempts.
        Assert.Equal("linie 0 0 10 0", Assert.Single(Linii()).Value);
        Assert.Equal(h, Assert.Single(Linii()).Key);
    }
}
