/*
 * Checks one drawing-settings operation and turns its parameters into a readable Romanian summary
 * in o.Descriere, with an optional warning in o.Atentie. DescrieSetare first checks the section
 * and action against FaraEchivalent and ActiuniSetare, then runs one case per section. Each case
 * reads the parameters and checks names against the drawing's symbol tables, layer states or the
 * file system through the given transaction. DescriereStrat and DescriereCota build the change
 * lists for layers and dimension styles, while FisierLin and CaleSablon work out file names. Every
 * rejected input is reported as an ArgumentException whose message says which values are accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace BriveTro.AutoCad;

internal static partial class Modificari
{
    /// <summary>
    /// Verifică o operație de setare pe secțiunea și acțiunea ei și scrie în o.Descriere / o.Atentie
    /// ce se va face. Aruncă ArgumentException dacă parametrii nu sunt buni.
    /// </summary>
    private static void DescrieSetare(Database db, Transaction tr, Op o)
    {
        Dictionary<string, object?> p = o.P;
        string sectiune = Sec(o);
        string actiune = Act(o);
        if (sectiune.Length == 0)
            throw new ArgumentException("dă `sectiune` (vezi daltelor_autocad_setari)");
        // FaraEchivalent is checked before ActiuniSetare, so a section with no AutoCAD counterpart
        // gets its own explanation instead of the generic unknown-section message that lists the
        // supported sections.
        if (FaraEchivalent.TryGetValue(sectiune, out string? explicatie))
            throw new ArgumentException($"„{sectiune}” n-are echivalent în AutoCAD: {explicatie}");
        if (!ActiuniSetare.TryGetValue(sectiune, out var actiuni))
            throw new ArgumentException($"secțiune necunoscută „{sectiune}”; în AutoCAD: {string.Join(", ", ActiuniSetare.Keys)}");
        // The action must be one of those listed for this section. Later branches rely on this:
        // code that only tests for some actions treats any other action as the remaining allowed
        // one.
        if (!actiuni.Contains(actiune))
            throw new ArgumentException($"„{sectiune}” știe: {string.Join(", ", actiuni)}");

        switch (sectiune)
        {
            case "unitati":
            {
                // schimb collects one phrase per parameter that was given, so any subset of the
                // five unit parameters is accepted. Giving none of them is rejected further down.
                var schimb = new List<string>();
                // The value is lowercased before the lookup, so the keys of UnitatiLungime must be
                // lowercase to match.
                string l = T(p, "lungime").Trim().ToLowerInvariant();
                if (l.Length > 0)
                {
                    if (!SetariDesen.UnitatiLungime.ContainsKey(l))
                        throw new ArgumentException($"`lungime`: {string.Join(", ", SetariDesen.UnitatiLungime.Keys)}");
                    schimb.Add($"unitatea {l}");
                }
                string fmt = T(p, "format").Trim().ToLowerInvariant();
                if (fmt.Length > 0)
                {
                    if (!SetariDesen.FormateLungime.ContainsKey(fmt))
                        throw new ArgumentException($"`format`: {string.Join(", ", SetariDesen.FormateLungime.Keys)}");
                    schimb.Add($"formatul {fmt}");
                }
                // Decimal places are accepted only from 0 to 8. For example, 3 adds "3 zecimale",
                // while 9 or -1 throws before anything is described.
                if (JsonCititor.Intreg(p, "zecimale") is int z)
                {
                    if (z is < 0 or > 8)
                        throw new ArgumentException("`zecimale` 0-8");
                    schimb.Add($"{z} zecimale");
                }
                string un = T(p, "unghi").Trim().ToLowerInvariant();
                if (un.Length > 0)
                {
                    if (!SetariDesen.FormateUnghi.ContainsKey(un))
                        throw new ArgumentException($"`unghi`: {string.Join(", ", SetariDesen.FormateUnghi.Keys)}");
                    schimb.Add($"unghiurile în {un}");
                }
                if (JsonCititor.Intreg(p, "zecimale_unghi") is int zu)
                {
                    if (zu is < 0 or > 8)
                        throw new ArgumentException("`zecimale_unghi` 0-8");
                    schimb.Add($"{zu} zecimale la unghiuri");
                }
                // An operation with no recognised unit parameter throws here instead of producing
                // an empty description.
                if (schimb.Count == 0)
                    throw new ArgumentException("dă `lungime` (mm, cm, m...), `format`, `zecimale`, `unghi` sau `zecimale_unghi`");
                o.Descriere = $"Unitățile desenului: {string.Join(", ", schimb)}";
                // The warning is added only when the length unit changes, not for format or
                // decimal changes.
                if (l.Length > 0)
                    o.Atentie = "Schimbarea unității NU redimensionează ce e desenat: spune doar în ce unitate e desenul (pentru scări, blocuri inserate, planșe).";
                return;
            }
            case "straturi":
            {
                if (actiune == "creeaza")
                {
                    string nume = T(p, "nume").Trim();
                    if (nume.Length == 0)
                        throw new ArgumentException("dă `nume`");
                    // SymbolUtilityServices.ValidateSymbolName throws when the name cannot be used
                    // as a symbol table name. The layer name is therefore rejected before the
                    // duplicate check.
                    SymbolUtilityServices.ValidateSymbolName(nume, false);
                    if (Strat(db, tr, nume, false) is not null)
                        throw new ArgumentException($"stratul „{nume}” există deja");
                    // The new name is recorded only when _straturiNoi is not null.
                    _straturiNoi?.Add(nume);
                    // The results of CuloareDin and GrosimeDin are discarded. The calls matter
                    // only for what they do besides returning a value, such as rejecting a bad
                    // colour or lineweight now rather than later.
                    CuloareDin(p);
                    GrosimeDin(p);
                    // The linetype is looked up only when one is given, so a layer can be created
                    // without naming a linetype.
                    if (T(p, "tip_linie").Length > 0)
                        DinTabel(tr, db.LinetypeTableId, T(p, "tip_linie"), "tipul de linie");
                    o.Descriere = $"Strat nou „{nume}”{DescriereStrat(p)}";
                    return;
                }
                if (actiune == "modifica")
                {
                    var straturi = StraturiDupa(db, tr, p);
                    // A new name is allowed only when exactly one layer is selected, because
                    // several layers cannot all take the same name.
                    if (T(p, "nume_nou").Length > 0 && straturi.Count > 1)
                        throw new ArgumentException("`nume_nou` merge doar pe un singur strat");
                    CuloareDin(p);
                    GrosimeDin(p);
                    if (T(p, "tip_linie").Length > 0)
                        DinTabel(tr, db.LinetypeTableId, T(p, "tip_linie"), "tipul de linie");
                    // Freezing is refused when any selected layer is the current layer
                    // (db.Clayer). Thawing or other changes to the current layer pass.
                    if (JsonCititor.Bool(p, "inghetat") == true && straturi.Any(x => x.ObjectId == db.Clayer))
                        throw new ArgumentException("stratul curent nu se poate îngheța");
                    // ce is empty only when DescriereStrat found nothing and no new name was
                    // given. That case is rejected as having nothing to change.
                    string ce = DescriereStrat(p) + (T(p, "nume_nou").Length > 0 ? $", numele devine „{T(p, "nume_nou")}”" : "");
                    if (ce.Length == 0)
                        throw new ArgumentException("nimic de schimbat");
                    // At most six layer names are listed. For example, eight layers give "8
                    // straturi (a, b, c, d, e, f…)", followed by the change list.
                    o.Descriere = (straturi.Count == 1 ? $"Stratul „{straturi[0].Name}”" : $"{straturi.Count} straturi ({string.Join(", ", straturi.Take(6).Select(x => x.Name))}{(straturi.Count > 6 ? "…" : "")})") + ce;
                    return;
                }
                // This path is reached for the layer action that is neither create nor modify,
                // which deletes one layer.
                var tinte = StraturiDupa(db, tr, p);
                if (tinte.Count > 1)
                    throw new ArgumentException("șterge câte un strat, cu numele exact");
                LayerTableRecord strat = tinte[0];
                // Layer "0" is matched exactly, "Defpoints" is matched regardless of case, and the
                // current layer is matched by ObjectId.
                if (strat.Name == "0" || strat.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase) || strat.ObjectId == db.Clayer)
                    throw new ArgumentException($"stratul „{strat.Name}” nu se poate șterge (0, Defpoints sau curent)");
                // Database.Purge removes from the collection the ids that are still referenced. An
                // empty collection afterwards therefore means the layer has entities or is used in
                // blocks.
                var purge = new ObjectIdCollection { strat.ObjectId };
                db.Purge(purge);
                if (purge.Count == 0)
                    throw new ArgumentException($"stratul „{strat.Name}” are entități sau e folosit în blocuri: mută-le întâi (operația `strat`)");
                o.Descriere = $"ȘTERG stratul gol „{strat.Name}”";
                return;
            }
            case "tipuri_linie":
            {
                if (actiune == "incarca")
                {
                    // Every requested linetype name is passed to Nou before the description is
                    // written. The description names the .lin file that FisierLin chooses.
                    var nume = Texte(p, "nume");
                    if (nume.Count == 0)
                        throw new ArgumentException("dă `nume` = [\"DASHED\", \"CENTER\", ...] (din acadiso.lin)");
                    foreach (string n in nume)
                        Nou("tipul de linie", n);
                    o.Descriere = $"Încarc tipurile de linie {string.Join(", ", nume)} din {FisierLin(db, p)}";
                    return;
                }
                var ce = new List<string>();
                // LTSCALE must be strictly positive. PSLTSCALE is shown as 1 or 0 from a JSON
                // boolean.
                if (D(p, "ltscale") is double v)
                {
                    if (v <= 0)
                        throw new ArgumentException("`ltscale` > 0");
                    ce.Add($"LTSCALE {Nr(v)}");
                }
                if (JsonCititor.Bool(p, "psltscale") is bool b)
                    ce.Add($"PSLTSCALE {(b ? "1" : "0")}");
                if (ce.Count == 0)
                    throw new ArgumentException("dă `ltscale` și/sau `psltscale`");
                o.Descriere = $"Scara tipurilor de linie: {string.Join(", ", ce)}";
                return;
            }
            case "stiluri_text":
            {
                string nume = T(p, "nume").Trim();
                // The text style table is opened read-only. It is used only for existence checks:
                // a create needs a free name, and any other action needs the style to exist.
                TextStyleTable tt = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                if (actiune == "creeaza")
                {
                    if (nume.Length == 0)
                        throw new ArgumentException("dă `nume`");
                    SymbolUtilityServices.ValidateSymbolName(nume, false);
                    if (tt.Has(nume))
                        throw new ArgumentException($"stilul de text „{nume}” există deja");
                }
                else if (!tt.Has(nume))
                    throw new ArgumentException($"nu există stilul de text „{nume}”");
                var ce = new List<string>();
                if (T(p, "font").Length > 0)
                    ce.Add($"fontul {T(p, "font")}");
                // A height of 0 is accepted, as the message says, meaning the height is given per
                // text. Width must be strictly positive. The oblique angle is not range-checked
                // here.
                if (D(p, "inaltime") is double inalt)
                {
                    if (inalt < 0)
                        throw new ArgumentException("`inaltime` ≥ 0 (0 = se dă la fiecare text)");
                    ce.Add($"înălțimea {Nr(inalt)}");
                }
                if (D(p, "latime") is double larg)
                {
                    if (larg <= 0)
                        throw new ArgumentException("`latime` > 0");
                    ce.Add($"lățimea {Nr(larg)}");
                }
                if (D(p, "oblic_grade") is double oblic)
                    ce.Add($"oblic {Nr(oblic)}°");
                if (T(p, "nume_nou").Length > 0)
                    ce.Add($"numele devine „{T(p, "nume_nou")}”");
                if (JsonCititor.Bool(p, "curent") == true)
                    ce.Add("devine curent");
                // The font is required only when creating. The check runs after the change list is
                // built, so missing-font errors come after any height or width errors.
                if (actiune == "creeaza" && T(p, "font").Length == 0)
                    throw new ArgumentException("dă `font` (Arial, Calibri sau un .shx: romans.shx)");
                if (actiune == "creeaza")
                    Nou("stilul de text", nume);
                o.Descriere = $"{(actiune == "creeaza" ? "Stil de text nou „" : "Stilul de text „")}{nume}”{(ce.Count > 0 ? ": " + string.Join(", ", ce) : "")}";
                return;
            }
            case "stiluri_cota":
            {
                string nume = T(p, "nume").Trim();
                DimStyleTable td = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                if (actiune == "creeaza")
                {
                    if (nume.Length == 0)
                        throw new ArgumentException("dă `nume`");
                    SymbolUtilityServices.ValidateSymbolName(nume, false);
                    if (td.Has(nume))
                        throw new ArgumentException($"stilul de cotă „{nume}” există deja");
                    // The source style in "din" is checked only when given. Without it, the new
                    // dimension style is described without a copy source.
                    if (T(p, "din").Length > 0 && !td.Has(T(p, "din")))
                        throw new ArgumentException($"nu există stilul de cotă „{T(p, "din")}”");
                    Nou("stilul de cotă", nume);
                }
                else if (!td.Has(nume))
                    throw new ArgumentException($"nu există stilul de cotă „{nume}”");
                // A text style named for the dimension style must exist in the text style table.
                if (T(p, "stil_text").Length > 0)
                    DinTabel(tr, db.TextStyleTableId, T(p, "stil_text"), "stilul de text");
                // DescriereCota can throw on negative sizes or bad decimals. The
                // modify-without-changes check comes after it, so value errors are reported first.
                // A create with no changes is allowed.
                string schimbari = DescriereCota(p);
                o.Descriere = $"{(actiune == "creeaza" ? "Stil de cotă nou „" + nume + "”" + (T(p, "din").Length > 0 ? ", copie după „" + T(p, "din") + "”" : "") : "Stilul de cotă „" + nume + "”")}{(schimbari.Length > 0 ? ": " + schimbari : "")}";
                if (actiune == "modifica" && schimbari.Length == 0)
                    throw new ArgumentException("nimic de schimbat");
                o.Atentie = "Cotele existente cu stilul ăsta se actualizează singure; scara (DIMSCALE) se aplică la cotele noi.";
                return;
            }
            case "stari_straturi":
            {
                string nume = T(p, "nume").Trim();
                if (nume.Length == 0)
                    throw new ArgumentException("dă `nume`");
                // A save is accepted whether or not the state exists, and the wording switches
                // between overwrite and save. Restore and delete require the state to exist.
                bool exista = db.LayerStateManager.HasLayerState(nume);
                if (actiune == "salveaza")
                {
                    o.Descriere = (exista ? "Suprascriu" : "Salvez") + $" starea de straturi „{nume}” (pornit, înghețat, blocat, culoare, tip și grosime de linie ale tuturor straturilor de acum)";
                    return;
                }
                if (!exista)
                    throw new ArgumentException($"nu există starea de straturi „{nume}”");
                o.Descriere = actiune == "restaureaza" ? $"Aplic starea de straturi „{nume}” pe straturile de acum" : $"ȘTERG starea de straturi „{nume}” (straturile rămân cum sunt)";
                return;
            }
            case "proprietati_desen":
            {
                var ce = new List<string>();
                string[] scalare = ["titlu", "subiect", "autor", "cuvinte_cheie", "comentarii"];
                foreach (string n in scalare)
                    if (T(p, n).Length > 0)
                        ce.Add($"{n} „{Scurt(T(p, n))}”");
                // Custom properties are read only when "proprii" is a Dictionary<string, object?>.
                // Any other shape is silently ignored. A null value converts to an empty string.
                if (p.TryGetValue("proprii", out object? pv) && pv is Dictionary<string, object?> d)
                    foreach (var (n, v) in d)
                        ce.Add($"{n} = „{Scurt(Convert.ToString(v, CultureInfo.InvariantCulture)!)}”");
                if (ce.Count == 0)
                    throw new ArgumentException("dă titlu, subiect, autor, cuvinte_cheie, comentarii și/sau `proprii` {nume: valoare}");
                o.Descriere = $"Proprietățile desenului: {string.Join(", ", ce)}";
                return;
            }
            case "curente":
            {
                var ce = new List<string>();
                if (T(p, "strat").Length > 0)
                {
                    // The layer result is discarded; only the lookup matters here.
                    Strat(db, tr, T(p, "strat"), true); // există?
                    ce.Add($"stratul „{T(p, "strat")}”");
                }
                if (T(p, "stil_text").Length > 0)
                {
                    DinTabel(tr, db.TextStyleTableId, T(p, "stil_text"), "stilul de text");
                    ce.Add($"stilul de text „{T(p, "stil_text")}”");
                }
                if (T(p, "stil_cota").Length > 0)
                {
                    DinTabel(tr, db.DimStyleTableId, T(p, "stil_cota"), "stilul de cotă");
                    ce.Add($"stilul de cotă „{T(p, "stil_cota")}”");
                }
                if (T(p, "tip_linie").Length > 0)
                {
                    DinTabel(tr, db.LinetypeTableId, T(p, "tip_linie"), "tipul de linie");
                    ce.Add($"tipul de linie „{T(p, "tip_linie")}”");
                }
                // The colour is tested with ContainsKey, so a key that is present is validated and
                // described even when its value is empty.
                if (p.ContainsKey("culoare"))
                {
                    CuloareDin(p);
                    ce.Add($"culoarea {Convert.ToString(p["culoare"], CultureInfo.InvariantCulture)}");
                }
                if (ce.Count == 0)
                    throw new ArgumentException("dă strat, stil_text, stil_cota, tip_linie și/sau culoare");
                o.Descriere = $"Devin curente: {string.Join(", ", ce)}";
                return;
            }
            case "import_atribute":
            {
                string sursa = T(p, "sursa");
                // The source must be a path to an existing file. Its extension is not checked
                // here.
                if (sursa.Length == 0 || !File.Exists(sursa))
                    throw new ArgumentException("dă `sursa` = calea unui .dwg sau .dwt existent");
                var tipuri = Texte(p, "tipuri");
                // Any requested type that is not in TipuriImport is rejected. An empty list means
                // every type in TipuriImport.
                if (tipuri.Where(t => !TipuriImport.Contains(t)).ToList() is { Count: > 0 })
                    throw new ArgumentException($"`tipuri`: {string.Join(", ", TipuriImport)}");
                // The "nume" list only narrows the description. Whether same-name items are
                // overwritten depends on "suprascrie" being exactly true.
                o.Descriere = $"Aduc din „{Path.GetFileName(sursa)}”: {(tipuri.Count == 0 ? string.Join(", ", TipuriImport) : string.Join(", ", tipuri))}{(Texte(p, "nume").Count > 0 ? ", doar cele care se potrivesc cu " + string.Join(", ", Texte(p, "nume")) : "")}" + (JsonCititor.Bool(p, "suprascrie") == true ? "; cele cu același nume se SUPRASCRIU" : "; ce există deja cu același nume rămâne neatins");
                return;
            }
            case "sablon":
            {
                string cale = CaleSablon(p);
                // An existing template file is refused unless "suprascrie" is true. A missing or
                // false flag both count as no.
                if (File.Exists(cale) && JsonCititor.Bool(p, "suprascrie") != true)
                    throw new ArgumentException($"există deja „{cale}”: dă `suprascrie`: true sau alt `nume`");
                o.Descriere = $"Salvez desenul ca șablon „{cale}” (.dwt), după restul operațiilor. NU se anulează cu Ctrl+Z, iar după salvare desenul deschis E șablonul: salvează întâi desenul dacă vrei să-l păstrezi; desenele noi pornesc din șablon cu NEW";
                return;
            }
        }
    }

    /// <summary>
    /// Builds ": " followed by the comma-separated layer changes, or an empty string when no layer
    /// property is given. An empty result lets the modify branch detect that there is nothing to
    /// change.
    /// </summary>
    private static string DescriereStrat(Dictionary<string, object?> p)
    {
        var ce = new List<string>();
        if (p.ContainsKey("culoare"))
            ce.Add($"culoarea {Convert.ToString(p["culoare"], CultureInfo.InvariantCulture)}");
        if (T(p, "tip_linie").Length > 0)
            ce.Add($"linia {T(p, "tip_linie")}");
        // The grosime_mm key only gates this entry. The shown figure is the value from GrosimeDin
        // divided by 100, so a result of 35 is printed as 0.35 mm.
        if (D(p, "grosime_mm") is double g)
            ce.Add($"grosimea {Nr((int)GrosimeDin(p)!.Value / 100.0)} mm");
        if (JsonCititor.Bool(p, "tiparit") is bool ti)
            ce.Add(ti ? "se tipărește" : "nu se tipărește");
        if (JsonCititor.Bool(p, "pornit") is bool po)
            ce.Add(po ? "pornit" : "oprit");
        if (JsonCititor.Bool(p, "inghetat") is bool ing)
            ce.Add(ing ? "înghețat" : "dezghețat");
        if (JsonCititor.Bool(p, "blocat") is bool blo)
            ce.Add(blo ? "blocat" : "deblocat");
        if (T(p, "descriere").Length > 0)
            ce.Add($"descrierea „{Scurt(T(p, "descriere"))}”");
        return ce.Count == 0 ? "" : ": " + string.Join(", ", ce);
    }

    /// <summary>
    /// Returns the dimension-style changes without a leading separator. It throws on a negative
    /// size field or on decimals outside 0 to 8.
    /// </summary>
    private static string DescriereCota(Dictionary<string, object?> p)
    {
        var ce = new List<string>();
        // Each pair maps a parameter key to its Romanian label. Every numeric field must be zero
        // or more, so for example scara = 0 passes but scara = -1 throws.
        foreach (var (camp, nume) in new (string, string)[] { ("inaltime_text", "textul"), ("sageata", "săgeata"), ("scara", "scara (DIMSCALE)"), ("decalaj_text", "distanța textului"), ("extensie", "prelungirea liniilor ajutătoare"), ("departare", "depărtarea de obiect"), ("factor_lungime", "factorul de măsură") })
            if (D(p, camp) is double v)
            {
                if (v < 0) throw new ArgumentException($"`{camp}` ≥ 0");
                ce.Add($"{nume} {Nr(v)}");
            }
        if (JsonCititor.Intreg(p, "zecimale") is int z)
        {
            if (z is < 0 or > 8) throw new ArgumentException("`zecimale` 0-8");
            ce.Add($"{z} zecimale");
        }
        if (T(p, "sageata_tip").Length > 0)
            ce.Add($"săgeata „{T(p, "sageata_tip")}”");
        if (T(p, "stil_text").Length > 0)
            ce.Add($"stilul de text „{T(p, "stil_text")}”");
        if (JsonCititor.Bool(p, "curent") == true)
            ce.Add("devine curent");
        return string.Join(", ", ce);
    }

    /// <summary>
    /// An explicit "fisier" wins. Otherwise metric drawings use acadiso.lin and all other
    /// measurement settings use acad.lin.
    /// </summary>
    private static string FisierLin(Database db, Dictionary<string, object?> p) =>
        T(p, "fisier").Length > 0 ? T(p, "fisier") : db.Measurement == MeasurementValue.Metric ? "acadiso.lin" : "acad.lin";

    /// <summary>
    /// Calea șablonului: <c>unde</c> sau Documente\Brivetro\Sabloane, <c>nume</c> cu sau fără .dwt
    /// </summary>
    private static string CaleSablon(Dictionary<string, object?> p)
    {
        // A missing name throws before any path is built, and so do characters that
        // Path.GetInvalidFileNameChars reports.
        string nume = T(p, "nume").Trim();
        if (nume.Length == 0)
            throw new ArgumentException("dă `nume` (fără extensie)");
        if (nume.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("`nume` are caractere care nu merg într-un nume de fișier");
        // The "unde" folder is used as given, without checks. When it is absent, the path falls
        // back to Brivetro\Sabloane under the user's Documents folder.
        string unde = T(p, "unde").Length > 0 ? T(p, "unde")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Brivetro", "Sabloane");
        // The .dwt extension is matched regardless of case. For example, "Plan" becomes
        // "Plan.dwt", while "Plan.DWT" is kept as it is.
        return Path.Combine(unde, nume.EndsWith(".dwt", StringComparison.OrdinalIgnoreCase) ? nume : nume + ".dwt");
    }
}
