/*
 * Drives desen_pdf in three steps. pregateste returns a proposal id for a code. Each lot call
 * under that id draws operations onto layers named by its categories. sterge removes everything
 * the code's redraw made. A proposal only works with its own code and stops working once its
 * redraw is deleted. Repeating a lot creates nothing and is reported as already done. Bad
 * operations are listed as errors and the rest of the lot is still drawn.
 */
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;

namespace BriveTro.AutoCad.Tests;

/// <summary>desen_pdf: loturile (dincolo de LegaturaTests), ștergerea refacerii și erorile.</summary>
public class DesenPdfTests
{
    /// <summary>
    /// The code is spliced into the JSON as raw text, so it must not contain quotes or backslashes.
    /// </summary>
    static string Pregateste(string cod) =>
        (string)Proba.Json(Proba.Executa("desen_pdf", "{\"pregateste\":{\"cod\":\"" + cod + "\"}}"))["propunere"]!;

    static Dictionary<string, object?> Pdf(string json) => Proba.Json(Proba.Executa("desen_pdf", json));

    static string Eroare(string json) => Proba.Eroare(() => Proba.Executa("desen_pdf", json));

    /// <summary>
    /// Returns null when no layer has that name.
    /// </summary>
    static Dictionary<string, object?>? Strat(string nume) => L(R("straturi"), "straturi").SingleOrDefault(s => (string)s["nume"]! == nume);

    [Fact]
    public void Sterge_DupaUnLot_StergeRefacereaSiStraturileEi_CelBlocatRamane()
    {
        Proba.Desen();
        Proba.Aplica("""
            [{"tip":"strat_nou","nume":"DALTELOR-PDF S1 rest"},{"tip":"strat_nou","nume":"ALTUL"},{"tip":"strat_nou","nume":"DALTELOR-PDF S10 rest"},
             {"tip":"linie","x1":0,"y1":0,"x2":5,"y2":5,"strat":"DALTELOR-PDF S1 rest"},
             {"tip":"linie","x1":0,"y1":0,"x2":5,"y2":5,"strat":"ALTUL"}]
            """);
        string id = Pregateste("S1");
        // Lot 1 draws five entities: a line, a polyline, a circle and the text "NOTA" on two new
        // layers, plus one line on "PDF BLOCAT".
        var r = Pdf("{\"cod\":\"S1\",\"propunere\":\"" + id + "\",\"lot\":1," + """
            "categorii":[{"id":1,"strat":"PDF LINII"},{"id":2,"strat":"PDF TEXT"},{"id":3,"strat":"PDF BLOCAT"}],
            "operatii":[{"t":"l","c":1,"p":[0,0,10,10]},{"t":"p","c":1,"p":[0,0,10,0,10,10],"z":1},
                        {"t":"o","c":1,"p":[5,5,2]},{"t":"x","c":2,"p":[1,1],"s":"NOTA"},{"t":"l","c":3,"p":[0,0,1,1]}]}
            """);
        Assert.Equal(5.0, r["create"]);
        // "PDF BLOCAT" is locked before deleting, so its line and the layer itself must survive
        // the delete.
        Proba.Aplica("""[{"tip":"strat_stare","nume":"PDF BLOCAT","blocat":true}]""");
        r = Pdf("""{"sterge":"S1"}""");
        Assert.Equal(5.0, r["sterse"]);              // 4 ale refacerii + linia de pe „DALTELOR-PDF S1 rest”
        // The three removed layers are "PDF LINII", "PDF TEXT" and "DALTELOR-PDF S1 rest". The
        // locked layer and the unrelated "ALTUL" are kept.
        Assert.Equal(3.0, r["straturi_sterse"]);
        foreach (var s in new[] { "PDF LINII", "PDF TEXT", "DALTELOR-PDF S1 rest" }) Assert.Null(Strat(s));
        Assert.Equal(1.0, Strat("PDF BLOCAT")!["entitati"]);
        Assert.Equal(1.0, Strat("ALTUL")!["entitati"]);
        Assert.NotNull(Strat("DALTELOR-PDF S10 rest"));   // al refacerii S10, nu al lui S1
        // refacerea e uitată: propunerea folosită nu mai deschide alta
        Assert.Contains("nu mai e valabil", Eroare("{\"cod\":\"S1\",\"propunere\":\"" + id + "\",\"lot\":2,\"operatii\":[]}"));
    }

    [Fact]
    public void Lot_DeDouaOriEDeja_OperatiileGresiteSuntErori_CuloareaRea_Negru()
    {
        Proba.Desen();
        string id = Pregateste("E1");
        // A proposal made for E1 is refused under code E2.
        Assert.Contains("nu e a refacerii E2", Eroare("{\"cod\":\"E2\",\"propunere\":\"" + id + "\",\"lot\":1,\"operatii\":[]}"));
        // A call without a lot number is refused.
        Assert.Contains("lotul are nevoie", Eroare("{\"cod\":\"E1\",\"propunere\":\"" + id + "\",\"operatii\":[]}"));
        // In lot 1, only op 0 is valid. Op 1 has two coordinates, op 2 names category 9, op 3 is a
        // blank text, and op 4's hatch points all lie on one line, so its area is zero. The layer
        // name "PDF/E1" and the colour "zz" are both invalid.
        string lot = "{\"cod\":\"E1\",\"propunere\":\"" + id + "\",\"lot\":1," + """
            "categorii":[{"id":1,"strat":"PDF/E1","culoare":"zz"}],
            "operatii":[{"t":"l","c":1,"p":[0,0,1,1]},{"t":"l","c":1,"p":[0,0]},{"t":"o","c":9,"p":[0,0,1]},
                        {"t":"x","c":1,"p":[0,0],"s":" "},{"t":"h","c":1,"r":[[0,0,1,1,2,2]]}]}
            """;
        var r = Pdf(lot);
        Assert.Equal(1.0, r["create"]);
        // Operations are numbered from 0. The blank text at op 3 is neither drawn nor reported, so
        // create is 1.
        Assert.Equal(new object[] { "op 1: linia vrea 4 coordonate", "op 2: categoria 9 nu există",
            "op 4: conturul hașurii e degenerat (sub 3 puncte sau arie nulă)" }, (List<object?>)r["erori"]!);
        // The slash in "PDF/E1" becomes a dash, and the unreadable colour falls back to black.
        Assert.Equal("0,0,0", Strat("PDF-E1")!["culoare_rgb"]);
        r = Pdf(lot);
        // Sending the same lot again draws nothing and reports it as already done. The layer still
        // holds one entity.
        Assert.Equal("0 True 1", $"{r["create"]} {r["deja"]} {r["loturi_facute"]}");
        Assert.Equal(1.0, Strat("PDF-E1")!["entitati"]);
        Assert.Contains("nu e un obiect", Eroare("""{"pregateste":"x"}"""));
        Assert.Contains("fara `cod`", Eroare("""{"pregateste":{}}"""));
    }

    [Fact]
    public void Lot_CoordonatelePlanuluiInUnitatiDesen_TextulLaScara()
    {
        Proba.Desen();
        // Plan coordinates become drawing units: first add the georef origin (10,20), then divide
        // by 0.5 metres per unit. For example, line point (1,2) becomes ((1+10)/0.5, (2+20)/0.5) =
        // (22,44), and the text at (0,0) lands at (20,40). With "loturi" 1, lot 1 completes the
        // redraw.
        var r = Pdf("{\"cod\":\"G1\",\"propunere\":\"" + Pregateste("G1") + "\",\"lot\":1," + """
            "loturi":1,"metri_pe_unitate":0.5,"scara":200,"georef":{"origine_est_nord":[10,20]},
            "categorii":[{"id":1,"strat":"G"}],
            "operatii":[{"t":"l","c":1,"p":[1,2,3,4]},{"t":"x","c":1,"p":[0,0],"s":"A\nB","h":2.5}]}
            """);
        Assert.Equal(true, r["gata"]);
        var l = Assert.Single(L(R("linii", """{"straturi":["G"]}"""), "linii"));
        Assert.Equal("22,44,26,48", string.Join(",", ((List<object?>)l["puncte"]!).SelectMany(p => (List<object?>)p!)));
        var t = Assert.Single(L(R("texte", """{"strat":"G"}"""), "texte"));
        // The 2.5 text height is taken at scale 1:200: 2.5 × 200 = 500 mm = 0.5 m, which at 0.5 m
        // per unit is 1 unit. The newline in "A\nB" reads back as a space.
        Assert.Equal("A B 20 40 1", $"{t["text"]} {t["x"]} {t["y"]} {t["inaltime"]}");
    }
}
