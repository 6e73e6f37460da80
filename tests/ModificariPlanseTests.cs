/*
 * Applies sheet, view, title block, copy, transform and georef operations through Proba.Aplica. It
 * reads the results back through planse_detalii, layouturi, context and Linii. The last test
 * checks that a view on a sheet that does not exist is refused already at Propune.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;

namespace BriveTro.AutoCad.Tests;

/// <summary>modifica: planșele, copiile și transformările, georeferința (Modificari.PlanseGeoref.cs).</summary>
public class ModificariPlanseTests
{
    [Fact]
    public void PlansaDesenSiCartusulSeCitescInPlanseDetalii_FaraUnitatiInMilimetri()
    {
        var doc = Proba.Desen();
        // Drawing units are set to undefined so the sheet is still built in millimetres, which the
        // 1:50 readings confirm.
        Proba.PeFir(() => doc.Database.Insunits = UnitsValue.Undefined);
        Proba.Aplica("""
            [{"tip":"plansa","nume":"P1","format":"A3","titlu":"Plan parter","numar":"A01"},
             {"tip":"desen","plansa":"P1","scara":50,"fereastra":[[0,0],[10000,5000]]},
             {"tip":"cartus_completeaza","plansa":"P1","valori":{"Beneficiar":"Ion Pop"}}]
            """);
        var pl = L(R("planse_detalii"), "planse").Single(x => (string)x["nume"]! == "P1");
        Assert.Equal("A3", pl["format"]);
        var val = O(O(pl, "cartus"), "valori");
        Assert.Equal("Plan parter|A01|Ion Pop|1:50", string.Join("|", val["titlu"], val["nr_plansa"], val["beneficiar"], val["scara"]));
        Assert.True((bool)O(pl, "cartus")["daltelor"]!);
        var d = Assert.Single(L(pl, "desene"));
        Assert.Equal("1:50", d["scara"]);
        Assert.Equal(true, d["blocat"]);
        // The desen operation leaves exactly one viewport on layout P1.
        Assert.Equal(1d, L(R("layouturi"), "layouturi").Single(x => (string)x["nume"]! == "P1")["viewporturi"]);
    }

    [Fact]
    public void CopiazaMultiplicaRotesteFaraCopie()
    {
        Proba.Desen();
        string h = H(Proba.Aplica("""[{"tip":"linie","x1":0,"y1":0,"x2":10,"y2":0}]"""), 0)[0];
        var r = Proba.Aplica($$"""
            [{"tip":"copiaza","handle":"{{h}}","dy":20},
             {"tip":"multiplica","handle":"{{h}}","numar":2,"dx":100},
             {"tip":"roteste","handle":"{{h}}","unghi":90,"x":0,"y":0}]
            """);
        // copiaza gives one new handle and multiplica with numar 2 gives two, none of them the
        // original; roteste returns the original handle because it makes no copy.
        Assert.Equal(new[] { 1, 2 }, new[] { 0, 1 }.Select(i => H(r, i).Count));
        Assert.DoesNotContain(h, H(r, 0).Concat(H(r, 1)));
        Assert.Equal(new[] { h }, H(r, 2));
        var linii = Linii();
        Assert.Equal(4, linii.Count);
        // Worked: rotating (0,0)-(10,0) by 90° about the origin gives (0,0)-(0,10). The copies
        // were made earlier in the list, so they stay horizontal: dy 20 puts the copy at y 20, and
        // dx 100 repeated twice gives x 100 and 200.
        Assert.Equal("linie 0 0 0 10", linii[h]);
        Assert.Equal("linie 0 20 10 20", linii[H(r, 0)[0]]);
        Assert.Equal(new[] { "linie 100 0 110 0", "linie 200 0 210 0" }, H(r, 1).Select(x => linii[x]).OrderBy(x => x));
    }

    [Fact]
    public void GeorefSeteazaCeRaporteazaContext()
    {
        Proba.Desen();
        Proba.Aplica("""[{"tip":"georef","cod":"STEREO70"}]""");
        // The georef code applied is the one context reports as cgeocs.
        Assert.Equal("STEREO70", R("context")["cgeocs"]);
    }

    [Fact]
    public void DesenPePlansaCareLipsesteERefuzatLaPropunere()
    {
        Proba.Desen();
        Assert.Contains("„Nu” nu există", Eroare(() => Propune("""[{"tip":"desen","plansa":"Nu","scara":50,"fereastra":[[0,0],[10,10]]}]""")));
    }
}
