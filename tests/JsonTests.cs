/*
 * Checks the JSON writer and reader on the rules that commands depend on. Malformed parameters
 * become the command's error. A whole JSON document sent as escaped text inside another reads back
 * intact. Numbers are rounded to the requested decimals, null reads back as empty text, and NaN is
 * written as null.
 */
using Xunit;

namespace BriveTro.AutoCad.Tests;

/// <summary>Cititorul și scriitorul JSON, pe regulile de care depind comenzile.</summary>
public class JsonTests
{
    [Fact]
    public void ParametriiStricati_DauEroareaComenzii()
    {
        Assert.Contains("nu sint JSON valid", Proba.Eroare("straturi", "{\"a\":"));
    }

    [Fact]
    public void ObiectImbricat_CuTextEscapat_SeCitesteInapoi()
    {
        // ca în Paleta: un JSON întreg trimis ca text în alt JSON
        string interior = new JsonScriitor().Obiect().Text("k", "a\"b\\c\nț\u0001").GataObiect().ToString();
        // Numar(1.23456, 3) keeps three decimals, so the value reads back as 1.235. The list holds
        // that number, an object with a bool and a null, and an empty list.
        string json = new JsonScriitor().Obiect().Text("rez", interior).Cheie("l").Lista().Numar(1.23456, 3)
            .Obiect().Bool("b", true).Cheie("n").Nul().GataObiect().Lista().GataLista().GataLista()
            .Intreg("i", 42).GataObiect().ToString();
        var o = Proba.Json(json);
        // Two parses are needed: the outer document gives "rez" as text, and that text is parsed
        // again to reach "k".
        Assert.Equal("a\"b\\c\nț\u0001", JsonCititor.Text(Proba.Json(JsonCititor.Text(o, "rez")), "k"));
        var l = (List<object?>)o["l"]!;
        Assert.Equal(1.235, l[0]);
        var d = (Dictionary<string, object?>)l[1]!;
        Assert.True(JsonCititor.Bool(d, "b"));
        Assert.Null(d["n"]);
        // For a key whose value is null, Text returns an empty string rather than failing.
        Assert.Equal("", JsonCititor.Text(d, "n"));
        Assert.Empty((List<object?>)l[2]!);
        Assert.Equal(42, JsonCititor.Intreg(o, "i"));
    }

    [Fact]
    public void NaN_SeScrieNull() =>
        Assert.Equal("{\"perimetru\":null,\"arie\":2.5}",
            new JsonScriitor().Obiect().Numar("perimetru", double.NaN, 3).Numar("arie", 2.5, 3).GataObiect().ToString());
}
