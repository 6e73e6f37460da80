/*
 * Runs add-in commands end to end and checks the JSON they return. Covered are the block library
 * index over the user's Documents folder, template upload limits, parcel lookup by number, the
 * Civil-only command on plain AutoCAD, silent update checks, and the ARCHA console commands. Each
 * test builds its own drawing or files and removes the files in a finally block. The library's
 * cached index is cleared before the searches and again afterwards, so no test sees another's
 * folder.
 */
using System.Reflection;
using AutoCadGazda;
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;

namespace BriveTro.AutoCad.Tests;

/// <summary>biblioteca, șabloanele, parcela, Civil, actualizarea și comenzile AutoCAD ale add-in-ului.</summary>
public class ComenziTests
{
    /// <summary>Indexul bibliotecii ține 10 minute: testul îl cere din nou.</summary>
    static void IndexNou() => typeof(BibliotecaBlocuri).GetField("_index", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    [Fact]
    public void Biblioteca_CautaInDosarulUtilizatoruluiDupaCuvinte()
    {
        // Documente\Brivetro\Blocuri (Mono citește Documente din HOME-ul de la pornire, nu din cel al probei)
        string baza = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Brivetro", "Blocuri");
        // The random six-character suffix keeps each run's folder separate from the user's real
        // blocks and from earlier runs.
        string sub = "proba-" + Guid.NewGuid().ToString("N").Substring(0, 6), d = Path.Combine(baza, sub);
        // nou is the outermost of Brivetro, Blocuri and the test folder that did not exist yet, so
        // the finally deletes exactly what this test created. d always qualifies because of its
        // random suffix, so First never throws.
        string nou = new[] { Path.GetDirectoryName(baza)!, baza, d }.First(x => !Directory.Exists(x));
        Directory.CreateDirectory(Path.Combine(d, "usi"));
        // Three .dwg files and one .txt are written. The per-source count of 3 below shows that
        // only .dwg files are indexed.
        foreach (var f in new[] { "usi/Ușă simplă.dwg", "usi/Usa dubla.dwg", "Fereastra dubla.dwg", "nota.txt" }) File.WriteAllText(Path.Combine(d, f), "x");
        try
        {
            // The private static _index is set to null by reflection, so this search rescans the
            // folder instead of reusing an index held for ten minutes. Renaming that field breaks
            // the test.
            IndexNou();
            var r = Proba.Json(Proba.Executa("biblioteca", """{"cauta":["usa"]}"""));
            // "usa" matches both door files, "Usa dubla" and "Ușă simplă". So matching ignores
            // case and the diacritics in "Ușă", and "Fereastra dubla" is left out.
            Assert.Equal(2.0, r["total"]);
            Assert.Equal(new[] { "Usa dubla", "Ușă simplă" }, L(r, "rezultate").Select(x => (string)x["nume"]!));
            var p = L(r, "rezultate")[0];
            // The id is "usr:" plus the path relative to the Blocuri folder, written with forward
            // slashes. sursa names the root with backslashes.
            Assert.Equal($"usr:{sub}/usi/Usa dubla.dwg|Documente\\Brivetro\\Blocuri", p["id"] + "|" + p["sursa"]);
            r = Proba.Json(Proba.Executa("biblioteca", """{"cauta":["dubla","ușă"],"max":1}"""));
            // Total 3 means a file matches when it has either word: both door files and "Fereastra
            // dubla". With max 1 only the first result comes back, "Usa dubla", the one file with
            // both words.
            Assert.Equal(3.0, r["total"]);
            Assert.Equal("Usa dubla", Assert.Single(L(r, "rezultate"))["nume"]);
            r = Proba.Json(Proba.Executa("biblioteca", JsonCu("obiect", $"usr:{sub}/Fereastra dubla.dwg")));
            Assert.Equal("Fereastra dubla", Assert.Single(L(r, "rezultate"))["nume"]);
            // An empty query returns counts per source. The test folder's source holds the three
            // .dwg files.
            Assert.Equal(3.0, O(Proba.Json(Proba.Executa("biblioteca", "{}")), "pe_fisiere")["usr:" + sub]);
        }
        finally { Directory.Delete(nou, true); IndexNou(); }
    }

    [Fact]
    public void Sabloane_NonDwtSiPreaMareRefuzate_FaraIntrebare_TempulLipsa()
    {
        string d = Proba.Dosar(), dwg = Path.Combine(d, "firma.dwg"), dwt = Path.Combine(d, "mare.DWT");
        File.WriteAllText(dwg, "x");
        // A .dwg is refused, because only .dwt files are accepted as templates.
        Assert.Contains("e un fisier .dwt", Eroare("sablon_urca", JsonCu("cale", dwg)));
        // SetLength makes the file one byte longer than SablonDwt.MaxOcteti without writing any
        // content. The ".DWT" name gets past the extension check, so that check ignores case.
        using (var f = File.Create(dwt)) f.SetLength(SablonDwt.MaxOcteti + 1);
        // One byte over the limit still prints as 90.0 MB, because the size is shown with one
        // decimal.
        Assert.Equal("mare.DWT are 90.0 MB; un sablon poate avea cel mult 90 MB", Eroare("sablon_urca", JsonCu("cale", dwt)));
        File.Delete(dwt);
        // The file was just deleted, so opening it as a downloaded template must report it missing
        // instead of asking the user anything.
        Assert.Contains("sablonul descarcat lipseste", Eroare("_sablon_deschide", JsonCu("temp", dwt)));
    }

    [Fact]
    public void Parcela_GasesteNumarulCuAria_FaraNumarEroare()
    {
        Proba.Desen();
        // Two contours on IMOBILE: a 100 by 100 square holding the label "322783", and a 100 by 50
        // rectangle from x 200 to 300 holding "NR.CAD. 1084/16" at (250,25).
        var h = Proba.Aplica("""
            [{"tip":"strat_nou","nume":"IMOBILE"},
             {"tip":"polilinie","puncte":[[0,0],[100,0],[100,100],[0,100]],"strat":"IMOBILE"},
             {"tip":"polilinie","puncte":[[200,0],[300,0],[300,50],[200,50]],"strat":"IMOBILE"},
             {"tip":"text_nou","text":"322783","x":50,"y":50,"inaltime":2},
             {"tip":"text_nou","text":"NR.CAD. 1084/16","x":250,"y":25,"inaltime":2}]
            """);
        var r = Proba.Json(Proba.Executa("parcela", """{"numar":322783}"""));
        var g = Assert.Single(L(r, "gasite"));
        Assert.Equal(H(h, 1)[0], g["id"]);
        // The square gives an exact match with area 100 × 100 = 10000, perimeter 4 × 100 = 400 and
        // 4 vertices.
        Assert.Equal("IMOBILE exacta 10000 400 4", $"{g["strat"]} {g["potrivire"]} {g["arie"]} {g["perimetru"]} {g["varfuri"]}");
        // Without arata, the found parcel is highlighted.
        Assert.Equal(true, r["evidentiat"]);
        // The query is spaced differently from the label, so it is found as a token match: the 100
        // by 50 rectangle, area 5000.
        g = Assert.Single(L(Proba.Json(Proba.Executa("parcela", """{"numar":"NR. CAD. 1084 / 16","arata":false}""")), "gasite"));
        Assert.Equal("token 5000", $"{g["potrivire"]} {g["arie"]}");
        // A missing numar and a value with no digit ("-.") each give their own error.
        Assert.Contains("da `numar`", Eroare("parcela", "{}"));
        Assert.Contains("nu contine un numar", Eroare("parcela", """{"numar":"-."}"""));
    }

    [Fact]
    public void Parcela_StratulPreferatCladirileSiIndexulRefacut()
    {
        Proba.Desen();
        // Three nested squares on IMOBILE, GARD and CONSTRUCTII all enclose label "77" at (50,50).
        // Label "88" at (500,500) lies in no contour.
        Proba.Aplica("""
            [{"tip":"strat_nou","nume":"IMOBILE"},{"tip":"strat_nou","nume":"GARD"},{"tip":"strat_nou","nume":"CONSTRUCTII"},
             {"tip":"polilinie","puncte":[[0,0],[100,0],[100,100],[0,100]],"strat":"IMOBILE"},
             {"tip":"polilinie","puncte":[[10,10],[90,10],[90,90],[10,90]],"strat":"GARD"},
             {"tip":"polilinie","puncte":[[40,40],[60,40],[60,60],[40,60]],"strat":"CONSTRUCTII"},
             {"tip":"text_nou","text":"77","x":50,"y":50,"inaltime":2},{"tip":"text_nou","text":"88","x":500,"y":500,"inaltime":2}]
            """);
        // Only the IMOBILE square is returned for "77", although the GARD and CONSTRUCTII squares
        // enclose the label too.
        var r = R("parcela", """{"numar":"77","arata":false}""");
        Assert.Equal("IMOBILE 10000", $"{Assert.Single(L(r, "gasite"))["strat"]} {L(r, "gasite")[0]["arie"]}");
        // A label with no contour around it gives no parcel. The label is listed under
        // fara_parcela instead, with a reason.
        r = R("parcela", """{"numar":"88"}""");
        Assert.Empty(L(r, "gasite"));
        Assert.Equal("88", O(Assert.Single(L(r, "fara_parcela")), "eticheta")["text"]);
        Assert.StartsWith("numarul e in desen, dar nu e in niciun contur", (string)r["motiv"]!);
        // The second query reuses the contour index built by the first one.
        Assert.Equal(true, O(r, "index")["din_cache"]);
        Proba.Aplica("""[{"tip":"polilinie","puncte":[[450,450],[550,450],[550,550],[450,550]],"strat":"GARD"}]""");
        r = R("parcela", """{"numar":"88","arata":false}""");
        // Drawing a new GARD square around (500,500) makes the next query rebuild the index. That
        // square is then found, since GARD is the only contour holding "88".
        Assert.Equal(false, O(r, "index")["din_cache"]);
        Assert.Equal("GARD", Assert.Single(L(r, "gasite"))["strat"]);
    }

    [Fact]
    public void Parcela_NumarulCuCFPrescurtat_SeCautaFaraPrefix()
    {
        Proba.Desen();
        Proba.Aplica("""
            [{"tip":"polilinie","puncte":[[0,0],[100,0],[100,100],[0,100]]},
             {"tip":"text_nou","text":"C.F. NR. 373152","x":50,"y":50,"inaltime":2}]
            """);
        // The "C.F. nr." prefix is dropped, both from the query and for matching. Only 373152 is
        // searched, and it is found inside the square on the default layer.
        var r = R("parcela", """{"numar":"C.F. nr. 373152","arata":false}""");
        Assert.Equal("373152", r["numar"]);
        Assert.Single(L(r, "gasite"));
    }

    [Fact]
    public void FelCivil_PeAutoCadSimplu_DaEroare()
    {
        Proba.Desen();
        // cogo is refused on plain AutoCAD with an error naming Civil 3D.
        Assert.Contains("e doar pentru Civil 3D", Eroare("cogo", "{}"));
    }

    /// <summary>
    /// Returns only the log text that the action appended. It notes the log's length first (0 if
    /// there is no log yet), then reads from that offset. FileShare.ReadWrite lets it read while
    /// the log is still open for writing.
    /// </summary>
    static string Jurnalul(Action a)
    {
        long l0 = File.Exists(Jurnal.Cale) ? new FileInfo(Jurnal.Cale).Length : 0;
        a();
        using var s = new FileStream(Jurnal.Cale, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = l0 };
        return new StreamReader(s).ReadToEnd();
    }

    [Fact]
    public void Actualizare_VersiuniVechiSauLipsa_TacFaraIntrebare()
    {
        string j = Jurnalul(() =>
        {
            foreach (var v in new[] { "", "\"actualizare\":null", "\"actualizare\":{}", "\"actualizare\":{\"versiune\":\"0.7.2\"}",
                                      "\"actualizare\":{\"versiune\":\"0.7.1\"}", "\"actualizare\":{\"versiune\":\"0.6.10\"}", "\"actualizare\":{\"versiune\":\"0.7.2.0\"}" })
                Actualizare.DinSalut("{" + v + "}");
        });
        Assert.DoesNotContain("actualizare", j);
        // A payload that is not JSON is the one case logged, as an update error.
        Assert.Contains("EROARE actualizare", Jurnalul(() => Actualizare.DinSalut("x")));
    }

    static string Consola(string comanda)
    {
        // Any text containing "Unhandled" in the captured output means an exception escaped the
        // console command, so the test fails.
        string s = Proba.Consola(() => Gazda.Comanda(comanda));
        Assert.DoesNotContain("Unhandled", s);
        return s;
    }

    [Fact]
    public void ComenzileAutoCad_StareBulinaDeconectare()
    {
        Proba.Desen();
        Plan.Opreste();   // fără plan, ARCHASTARE doar afișează
        // The test assumes no starting state for the badge. It reads the state, toggles it twice
        // with ARCHABULINA and ends where it began.
        bool ascunsa = Bulina.Ascunsa;
        string s = Consola("ARCHASTARE");
        Assert.Contains("Add-in 0.7.2, AutoCAD " + Legatura.VersiuneAutoCad, s);
        Assert.Contains("Bulina: " + (ascunsa ? "ascunsă" : "arătată"), s);
        Assert.Contains("Jurnal: " + Jurnal.Cale, s);
        Consola("ARCHABULINA");
        Assert.Equal(!ascunsa, Bulina.Ascunsa);
        Assert.Contains("Bulina: " + (ascunsa ? "arătată" : "ascunsă"), Consola("ARCHASTARE"));
        Consola("ARCHABULINA");
        Assert.Equal(ascunsa, Bulina.Ascunsa);

        // The connection is started with a saved key and the server from the environment.
        // ARCHADECONECTARE must stop it and point to ARCHACONECTARE, while the key stays stored.
        CuMediu(Environment.GetEnvironmentVariable("DALTELOR_SERVER"), null, () =>
        {
            Assert.True(Cheie.Scrie("mx_proba_deconectare"));
            Legatura.Porneste();
            Assert.Contains("Deconectat. Cheia rămâne salvată", Consola("ARCHADECONECTARE"));
            Assert.StartsWith("oprită (ARCHACONECTARE", Legatura.Stare);
            Assert.Equal("mx_proba_deconectare", Cheie.Citeste());
        });
    }
}
