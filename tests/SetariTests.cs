/*
 * Tests for the read-only tools setari, preferinte, atribute and unealta, and for the `setare`
 * operations applied through modifica. Operations are written with apostrophes by Op and turned
 * into JSON by Lista or Aplica. Aplica applies a list with chat consent, Refuzat returns the error
 * text of a refused list, and S reads one section back through setari. Erori checks each
 * operation's message by its 1-based position. Several tests depend on the order inside one list:
 * a later operation sees objects an earlier one created. One failing operation undoes the whole
 * list.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;
using D = System.Collections.Generic.Dictionary<string, object?>;

namespace BriveTro.AutoCad.Tests;

/// <summary>setari, preferinte, atribute, unealta și grupul `setare` din modifica (Modificari.SetariDescriere.cs, Modificari.SetariAplicare.cs).</summary>
public class SetariTests
{
    /// <summary>O operație `setare`: "sectiune/actiune" și restul cheilor cu apostrof în loc de ghilimele.</summary>
    static string Op(string sa, string rest = "") =>
        "{'tip':'setare','sectiune':'" + sa.Replace("/", "','actiune':'") + "'" + (rest.Length > 0 ? "," + rest : "") + "}";

    /// <summary>
    /// Apostrophes are swapped for double quotes after joining, so no value in these tests may
    /// contain an apostrophe.
    /// </summary>
    static string Lista(string[] ops) => "{\"operatii\":[" + string.Join(",", ops).Replace('\'', '"') + "]}";

    /// <summary>Propune lista, apoi o aplică cu acordul din chat.</summary>
    static D Aplica(params string[] ops) => Proba.Aplica("[" + string.Join(",", ops).Replace('\'', '"') + "]");

    static string Refuzat(params string[] ops) => Eroare("modifica", Lista(ops));

    /// <summary>
    /// setari returns the section keyed by its own name, so only that dictionary is returned.
    /// </summary>
    static D S(string sectiune) => (D)R("setari", "{\"sectiune\":\"" + sectiune + "\"}")[sectiune]!;
    static List<object?> L(D o, string k) => (List<object?>)o[k]!;
    /// <summary>
    /// Single fails the test if the name is missing or appears twice in the section's list.
    /// </summary>
    static D Din(D sec, string nume) => L(sec, "lista").Cast<D>().Single(x => (string)x["nume"]! == nume);
    static string Atentie(D r, int i) => JsonCititor.Text((D)L(r, "schimbari")[i]!, "atentie");
    static IEnumerable<string> Nume(D sec) => L(sec, "lista").Cast<D>().Select(x => (string)x["nume"]!);
    /// <summary>
    /// The invariant culture keeps decimals such as 0.3 printed with a dot whatever the machine's
    /// culture.
    /// </summary>
    static string J(params object?[] v) => string.Join(" ", v.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));

    /// <summary>Fiecare operație i a fost refuzată cu mesajul ei.</summary>
    static void Erori(string m, params string[] e)
    {
        // For example, the second expected message is searched for as "operatia 2 (setare): …".
        for (int i = 0; i < e.Length; i++) Assert.Contains($"operatia {i + 1} (setare): {e[i]}", m);
    }

    [Fact]
    public void SetariDaInventarulSectiuneaBateListaSiRefuzaNumeNecunoscute()
    {
        Proba.Desen();
        // With no arguments, setari lists the inventory of all 9 sections.
        Assert.Equal(9, ((D)R("setari")["sectiuni"]!).Count);
        // When both are given, sectiune wins and sectiuni is ignored.
        Assert.Equal(new[] { "curente" }, R("setari", """{"sectiune":"curente","sectiuni":["unitati"]}""").Keys);
        // The duplicate "unitati" collapses and the non-string 5 is skipped; the keys keep the
        // requested order.
        var r = R("setari", """{"sectiuni":["stiluri_adnotare","unitati","unitati",5]}""");
        Assert.Equal(new[] { "stiluri_adnotare", "unitati" }, r.Keys);
        Assert.Equal(new object[] { "Standard" }, L((D)r["stiluri_adnotare"]!, "multileader"));
        // A single unknown section name refuses the whole request.
        Assert.Contains("secțiune necunoscută: xyz", Eroare("setari", """{"sectiuni":["unitati","xyz"]}"""));
    }

    [Fact]
    public void UnitatiSeCitescInSetariSiInPreferinte()
    {
        Proba.Desen();
        var r = Aplica(Op("unitati/modifica", "'lungime':'FT','format':'arhitectura','zecimale':3,'unghi':'radiani','zecimale_unghi':2"));
        // Changing units warns that existing geometry is not rescaled.
        Assert.Contains("NU redimensionează", Atentie(r, 0));
        // The length unit comes back in lower case, and the section also reports a derived
        // measurement system.
        Assert.Equal("ft arhitectura 3 radiani 2 imperial", J(S("unitati").Values.ToArray()));
        var p = R("preferinte");
        var v = (D)p["variabile"]!;
        // preferinte reports the same change through system variables and through a formatted name
        // of the length format.
        Assert.Equal("2 4 3 3 0 arhitectură", J(v["insunits"], v["lunits"], v["luprec"], v["aunits"], v["measurement"], p["format_lungimi"]));
    }

    [Fact]
    public void AtributeListeazaBlocurileNumiteSiFiltreazaTabelele()
    {
        Deschide();
        var r = R("atribute");
        // The drawing opened by Deschide has exactly one named block, with one insert and one
        // attribute.
        var bloc = (D)Assert.Single(L(r, "blocuri"))!;
        Assert.Equal("USA 1 False NUMAR", J(bloc["nume"], bloc["inserari"], bloc["dinamic"], string.Join(",", L(bloc, "atribute"))));
        // cauta filters every list by name while ignoring case: "stand" matches Standard, and the
        // lists with no match come back empty.
        r = R("atribute", "{\"cauta\":\"stand\"}");
        Assert.Empty(L(r, "blocuri"));
        Assert.Equal(new object[] { "Standard" }, L(r, "stiluri_text"));
        Assert.Empty(L(r, "tipuri_linie"));
    }

    [Fact]
    public void UnealtaTrimiteComandaEnglezaSiRefuzaNecunoscuteSiCivil()
    {
        Proba.Desen();
        D r = null!;
        // The tool name is trimmed and lower-cased, and the English command is echoed to the
        // console with underscore prefixes.
        string scris = Consola(() => r = R("unealta", "{\"unealta\":\" Zoom_Tot \"}"));
        Assert.Equal("zoom_tot ZOOM _E", r["unealta"] + " " + r["comanda"]);
        Assert.Contains("Command: _ZOOM _E", scris);
        Assert.Contains("unealta necunoscuta „xyz”", Eroare("unealta", "{\"unealta\":\"xyz\"}"));
        // A known tool that is unavailable in this environment gets its own message, distinct from
        // an unknown one.
        Assert.Contains("doar in Civil 3D", Eroare("unealta", "{\"unealta\":\"parcela\"}"));
    }

    [Fact]
    public void StraturiCreeazaModificaSiSterge()
    {
        Proba.Desen();
        // Colours are accepted either as a hex string or as a number.
        Aplica(Op("straturi/creeaza", "'nume':'A1','culoare':'#FF8000','grosime_mm':0.3,'tiparit':false,'descriere':'pereti'"),
               Op("straturi/creeaza", "'nume':'A2','culoare':3"));
        var a1 = Din(S("straturi"), "A1");
        Assert.Equal("#FF8000 0.3 False pereti", J(a1["culoare"], a1["grosime_mm"], a1["tiparit"], a1["descriere"]));
        // The wildcard 'A?' matches A1 and A2 but not layer 0. Renaming 'a1' ignores case, and A2
        // is deleted in the same list.
        Aplica(Op("straturi/modifica", "'tipar':'A?','blocat':true,'pornit':false"),
               Op("straturi/modifica", "'nume':'a1','nume_nou':'ZID'"),
               Op("straturi/sterge", "'nume':'A2'"));
        var s = S("straturi");
        Assert.Equal(new[] { "0", "ZID" }, Nume(s));
        Assert.Equal("True False False", J(Din(s, "ZID")["blocat"], Din(s, "ZID")["pornit"], Din(s, "0")["blocat"]));
    }

    [Fact]
    public void StraturiRefuzaCurentulFolositulSiRedenumireaMultipla()
    {
        Proba.Desen();
        // Making CUR current and drawing on FOLOSIT set up the refusal cases below; GOL stays
        // empty.
        Aplica(Op("straturi/creeaza", "'nume':'CUR'"), Op("straturi/creeaza", "'nume':'FOLOSIT'"), Op("straturi/creeaza", "'nume':'GOL'"),
               "{'tip':'linie','x1':0,'y1':0,'x2':1,'y2':0,'strat':'FOLOSIT'}", Op("curente/modifica", "'strat':'CUR'"));
        // All seven operations are refused together; Erori matches each message to its position.
        string m = Refuzat(Op("straturi/sterge", "'nume':'CUR'"), Op("straturi/sterge", "'nume':'FOLOSIT'"), Op("straturi/sterge", "'tipar':'*O*'"),
            Op("straturi/modifica", "'tipar':'*','nume_nou':'X'"), Op("straturi/modifica", "'nume':'CUR','inghetat':true"),
            Op("straturi/modifica", "'nume':'GOL'"), Op("straturi/creeaza", "'nume':'GOL'"));
        // '*O*' matches more than one layer, so deletion asks for one layer at a time; modifying
        // GOL with no fields gives "nothing to change".
        Erori(m, "stratul „CUR” nu se poate șterge", "stratul „FOLOSIT” are entități", "șterge câte un strat", "`nume_nou` merge doar pe un singur strat",
            "stratul curent nu se poate îngheța", "nimic de schimbat", "stratul „GOL” există deja");
    }

    [Fact]
    public void SectiuniNecunoscuteFaraEchivalentSauFaraActiuneSeRefuza()
    {
        Proba.Desen();
        // Cases in order: a section with no equivalent, an unknown section, a missing actiune, an
        // unknown actiune, a missing sectiune, and zecimale outside 0-8.
        string m = Refuzat(Op("creioane/modifica"), Op("xyz/modifica"), "{'tip':'setare','sectiune':'unitati','lungime':'m'}",
            Op("straturi/redenumeste", "'nume':'0'"), "{'tip':'setare','actiune':'modifica'}", Op("unitati/modifica", "'zecimale':9"));
        Erori(m, "„creioane” n-are echivalent în AutoCAD", "secțiune necunoscută „xyz”", "„unitati” știe: modifica",
            "„straturi” știe: creeaza, modifica, sterge", "dă `sectiune`", "`zecimale` 0-8");
    }

    [Fact]
    public void TipuriLinieIncarcaInainteaStratuluiCareLeFolosesteSiScara()
    {
        Proba.Desen();
        // DASHED is loaded earlier in the same list, so the layer can use it. Names already loaded
        // or missing from the file only produce a warning and do not refuse the list.
        var r = Aplica(Op("tipuri_linie/incarca", "'nume':['DASHED','Continuous','NUEXISTA']"),
                       Op("straturi/creeaza", "'nume':'AX','tip_linie':'DASHED'"),
                       Op("tipuri_linie/modifica", "'ltscale':50,'psltscale':false"));
        Assert.Equal("Erau deja încărcate: Continuous. Nu sunt în acadiso.lin: NUEXISTA.", Atentie(r, 0));
        var t = S("tipuri_linie");
        Assert.Equal("50 False", J(t["ltscale"], t["psltscale"]));
        Assert.Contains("DASHED", Nume(t));
        Assert.Equal("DASHED", Din(S("straturi"), "AX")["tip_linie"]);
    }

    [Fact]
    public void StiluriTextCreeazaCuShxSiModificaCuTrueType()
    {
        Proba.Desen();
        // The second operation renames Standard to Baza while changing it to a TrueType font; T35
        // is made current.
        Aplica(Op("stiluri_text/creeaza", "'nume':'T35','font':'romans.shx','inaltime':3.5,'latime':0.8,'oblic_grade':15,'curent':true"),
               Op("stiluri_text/modifica", "'nume':'Standard','font':'Calibri','nume_nou':'Baza'"));
        var s = S("stiluri_text");
        var t = Din(s, "T35");
        Assert.Equal("T35 romans.shx 3.5 0.8 15", J(s["curent"], t["font"], t["inaltime"], t["latime"], t["oblic_grade"]));
        // The names are sorted so the test does not depend on the order setari lists them in.
        Assert.Equal(new[] { "Baza", "T35" }, Nume(s).OrderBy(x => x));
        Assert.Equal("Calibri", Din(s, "Baza")["font"]);
    }

    [Fact]
    public void StiluriCotaCreeazaDinAltulDevineCurentSiSageataGresitaAnuleazaTot()
    {
        Proba.Desen();
        // C100 is copied from ISO-25 before ISO-25's text height changes to 3, so C100 keeps 2.5;
        // the arrow name gains an underscore prefix.
        Aplica(Op("stiluri_cota/creeaza", "'nume':'C100','din':'ISO-25','scara':100,'zecimale':0,'sageata_tip':'ArchTick','curent':true"),
               Op("stiluri_cota/modifica", "'nume':'ISO-25','inaltime_text':3"));
        var s = S("stiluri_cota");
        var c = Din(s, "C100");
        Assert.Equal("C100 100 0 _ArchTick 2.5 3", J(s["curent"], c["scara"], c["zecimale"], c["sageata_tip"], c["inaltime_text"], Din(s, "ISO-25")["inaltime_text"]));
        // Making C100 current carries its scale into dimscale.
        Assert.Equal(100.0, S("curente")["dimscale"]);
        // An unknown arrowhead refuses the list and also undoes the ROLL layer created earlier in
        // it.
        Assert.Contains("săgeata „_Nimic” nu există",
            Eroare(() => Aplica(Op("straturi/creeaza", "'nume':'ROLL'"), Op("stiluri_cota/modifica", "'nume':'ISO-25','sageata_tip':'Nimic'"))));
        Assert.DoesNotContain("ROLL", Nume(S("straturi")));
    }

    [Fact]
    public void StariStraturiSalveazaRestaureazaSterge()
    {
        Proba.Desen();
        Aplica(Op("straturi/creeaza", "'nume':'S','culoare':5"), Op("stari_straturi/salveaza", "'nume':'Inainte'"));
        Aplica(Op("straturi/modifica", "'nume':'S','pornit':false,'culoare':1"));
        // Restoring through combinatii_straturi brings back the state saved through
        // stari_straturi: colour 5, layer on.
        Aplica(Op("combinatii_straturi/restaureaza", "'nume':'Inainte'"));
        var s = Din(S("straturi"), "S");
        Assert.Equal("5 True", J(s["culoare"], s["pornit"]));
        Assert.Equal(new object[] { "Inainte" }, L(S("stari_straturi"), "lista"));
        Aplica(Op("stari_straturi/sterge", "'nume':'Inainte'"));
        Assert.Empty(L(S("stari_straturi"), "lista"));
    }

    [Fact]
    public void ProprietatiDesenuluiPastreazaCeNuSeSchimbaSiInlocuiescProprii()
    {
        Proba.Desen();
        // Both section names reach the same drawing properties; the second call replaces only Faza
        // and keeps the title, author and Nr.
        Aplica(Op("info_proiect/modifica", "'titlu':'Casa P+1','autor':'Ion','proprii':{'Faza':'PT','Nr':12}"));
        Aplica(Op("proprietati_desen/modifica", "'proprii':{'Faza':'DTAC'}"));
        var p = S("proprietati_desen");
        Assert.Equal("Casa P+1 Ion", p["titlu"] + " " + p["autor"]);
        Assert.Equal("Faza=DTAC Nr=12", string.Join(" ", ((D)p["proprii"]!).Select(kv => kv.Key + "=" + kv.Value).OrderBy(x => x)));
    }

    [Fact]
    public void CurenteCuStratCreatInAceeasiLista()
    {
        Proba.Desen();
        // implicite sets the values that curente reads back; 'nou' finds the layer NOU created
        // earlier in the same list.
        Aplica(Op("straturi/creeaza", "'nume':'NOU'"), Op("stiluri_text/creeaza", "'nume':'TX','font':'Arial'"),
               Op("implicite/modifica", "'strat':'nou','stil_text':'TX','tip_linie':'Continuous','culoare':'#00FF00'"));
        var c = S("curente");
        Assert.Equal("NOU TX Continuous #00FF00", J(c["strat"], c["stil_text"], c["tip_linie"], c["culoare"]));
    }

    [Fact]
    public void ImportAtributeAduceCeLipsesteSiSuprascrieDoarLaCerere()
    {
        string cale = Path.Combine(Proba.Dosar(), "sursa.dwg");
        var din = Proba.Desen();
        Aplica(Op("straturi/creeaza", "'nume':'IMPORTAT','culoare':3"), Op("straturi/creeaza", "'nume':'COMUN','culoare':5"));
        // The source drawing is saved to disk before a fresh drawing is opened to import into.
        Proba.PeFir(() => din.Database.SaveAs(cale, DwgVersion.AC1032));
        Proba.Desen();
        // Backslashes in the path are doubled so the JSON string stays valid.
        string sursa = "'sursa':'" + cale.Replace("\\", "\\\\") + "'";
        // Without suprascrie, only IMPORTAT is brought in and COMUN keeps colour 1; the warning is
        // at index 1 because the import is the second operation.
        var r = Aplica(Op("straturi/creeaza", "'nume':'COMUN','culoare':1"), Op("import_atribute/importa", sursa));
        Assert.StartsWith("Din „sursa.dwg”: straturi: 1 aduse; tipuri_linie: nimic nou;", Atentie(r, 1));
        Assert.Equal("3 1", J(Din(S("straturi"), "IMPORTAT")["culoare"], Din(S("straturi"), "COMUN")["culoare"]));
        // With suprascrie and the case-insensitive filter 'com*', COMUN takes colour 5 from the
        // source.
        Aplica(Op("import_atribute/importa", sursa + ",'tipuri':['straturi'],'nume':'com*','suprascrie':true"));
        Assert.Equal("5", Din(S("straturi"), "COMUN")["culoare"]);
    }

    [Fact]
    public void SablonSeSalveazaDupaRestulOperatiilorSiNuSuprascrieNeintrebat()
    {
        var doc = Proba.Desen();
        string dosar = Proba.Dosar(), cale = Path.Combine(dosar, "Birou.dwt");
        string sab = "'nume':'Birou','unde':'" + dosar.Replace("\\", "\\\\") + "'";
        // The template save is listed first, but the reopened template contains DIN-SABLON, so the
        // save runs after the other operations; the document then takes the template's path.
        var r = Aplica(Op("sablon/salveaza", sab), Op("straturi/creeaza", "'nume':'DIN-SABLON'"));
        Assert.Contains("Am salvat", Atentie(r, 0));
        Assert.Equal(cale, Proba.PeFir(() => doc.Name));
        Deschide(cale);
        Assert.Contains("DIN-SABLON", Nume(S("straturi")));
        // Saving again to an existing file is refused unless suprascrie is set.
        Assert.Contains("există deja", Refuzat(Op("sablon/salveaza", sab)));
        Assert.Contains("Am salvat", Atentie(Aplica(Op("sablon/salveaza", sab + ",'suprascrie':true")), 0));
        sab = sab.Replace("Birou", "Birou2");
        // With two saves to the same new name in one list, the second only produces a warning that
        // nothing was saved.
        Assert.Contains("NU s-a salvat", Atentie(Aplica(Op("sablon/salveaza", sab), Op("sablon/salveaza", sab)), 1));
    }
}
