using System.Globalization;
using Xunit;

namespace BriveTro.AutoCad.Tests;

/// <summary>modifica: planșele, copiile și transformările, georeferința (Modificari.11.cs).</summary>
public class ModificariPlanseTests
{
    static List<object?> L(object? o, string k) => (List<object?>)((Dictionary<string, object?>)o!)[k]!;
    static Dictionary<string, object?> O(object? o, string k) => (Dictionary<string, object?>)((Dictionary<string, object?>)o!)[k]!;
    static List<string> Handles(Dictionary<string, object?> r, int i) => L(L(r, "schimbari")[i], "handles").Cast<string>().ToList();

    [Fact]
    public void PlansaDesenSiCartusulSeCitescInPlanseDetalii()
    {
        Proba.Desen();
        Proba.Aplica("""
            [{"tip":"plansa","nume":"P1","format":"A3","titlu":"Plan parter","numar":"A01"},
             {"tip":"desen","plansa":"P1","scara":50,"fereastra":[[0,0],[10000,5000]]},
             {"tip":"cartus_completeaza","plansa":"P1","valori":{"Beneficiar":"Ion Pop"}}]
            """);
        var pl = L(Proba.Json(Proba.Comenzi("planse_detalii", "{}")), "planse").Single(x => (string)((Dictionary<string, object?>)x!)["nume"]! == "P1");
        Assert.Equal("A3", ((Dictionary<string, object?>)pl!)["format"]);
        var val = O(O(pl, "cartus"), "valori");
        Assert.Equal("Plan parter|A01|Ion Pop|1:50", string.Join("|", val["titlu"], val["nr_plansa"], val["beneficiar"], val["scara"]));
        Assert.True((bool)O(pl, "cartus")["daltelor"]!);
        var d = (Dictionary<string, object?>)Assert.Single(L(pl, "desene"))!;
        Assert.Equal("1:50", d["scara"]);
        Assert.Equal(true, d["blocat"]);
        var ly = L(Proba.Json(Proba.Comenzi("layouturi", "{}")), "layouturi").Cast<Dictionary<string, object?>>().Single(x => (string)x["nume"]! == "P1");
        Assert.Equal(1d, Convert.ToDouble(ly["viewporturi"], CultureInfo.InvariantCulture));
    }

    [Fact]
    public void CopiazaMultiplicaRotesteCuSiFaraCopie()
    {
        Proba.Desen();
        string h = Handles(Proba.Aplica("""[{"tip":"linie","x1":0,"y1":0,"x2":10,"y2":0}]"""), 0)[0];
        var r = Proba.Aplica($$"""
            [{"tip":"copiaza","handle":"{{h}}","dy":20},
             {"tip":"multiplica","handle":"{{h}}","numar":2,"dx":100},
             {"tip":"roteste","handle":"{{h}}","unghi":180,"x":0,"y":0,"copie":true},
             {"tip":"roteste","handle":"{{h}}","unghi":90,"x":0,"y":0}]
            """);
        Assert.Equal(new[] { 1, 2, 1 }, new[] { 0, 1, 2 }.Select(i => Handles(r, i).Count));
        Assert.DoesNotContain(h, Handles(r, 0).Concat(Handles(r, 1)).Concat(Handles(r, 2)));
        Assert.Equal(new[] { h }, Handles(r, 3));
        // each line as "x1 y1 x2 y2", by handle
        var linii = L(Proba.Json(Proba.Comenzi("linii", "{}")), "linii").Cast<Dictionary<string, object?>>().ToDictionary(
            l => (string)l["handle"]!,
            l => string.Join(" ", L(l, "puncte").SelectMany(q => (List<object?>)q!).Select(v => (Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture), 3) + 0.0).ToString(CultureInfo.InvariantCulture))));
        Assert.Equal(5, linii.Count);
        Assert.Equal("0 0 0 10", linii[h]);
        Assert.Equal("0 20 10 20", linii[Handles(r, 0)[0]]);
        Assert.Equal(new[] { "100 0 110 0", "200 0 210 0" }, Handles(r, 1).Select(x => linii[x]).OrderBy(x => x));
        Assert.Equal("0 0 -10 0", linii[Handles(r, 2)[0]]);
    }

    [Fact]
    public void GeorefSeteazaCeRaporteazaContext()
    {
        Proba.Desen();
        Proba.Aplica("""[{"tip":"georef","cod":"STEREO70"}]""");
        Assert.Equal("STEREO70", Proba.Json(Proba.Comenzi("context", "{}"))["cgeocs"]);
    }

    [Fact]
    public void DesenPePlansaCareLipsesteERefuzatLaPropunere()
    {
        Proba.Desen();
        var ex = Assert.ThrowsAny<Exception>(() => Proba.Comenzi("modifica",
            """{"operatii":[{"tip":"desen","plansa":"Nu","scara":50,"fereastra":[[0,0],[10,10]]}]}"""));
        Assert.Contains("„Nu” nu există", ex.Message);
    }
}
