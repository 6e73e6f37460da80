/*
 * Reads an AutoCAD drawing's settings and returns them as JSON text, grouped into named sections.
 * Citeste takes the requested section names from the parameter dictionary and rejects unknown
 * ones. It then either returns the inventory of section descriptions, or opens one open-close
 * transaction and sends each distinct name through Scrie to its writer method. Each writer appends
 * one JSON object to a JsonScriitor of its own, which Citeste embeds as raw text, so a section
 * that throws becomes an error object while the other sections still appear. The helpers Cheie,
 * Culoare, GrosimeMm and Sageata turn database values into readable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BriveTro.AutoCad;

/// <summary>
/// Every member is static, and the only shared data are the lookup dictionaries held in read-only
/// fields.
/// </summary>
internal static class SetariDesen
{
    /// <summary>
    /// Setările desenului organizate pe secțiuni. Fără `sectiune` sau
    /// `sectiuni` dă un înventar al secțiunilor disponibile; cu ele dă numai
    /// datele cerute, ca să nu se arunce peste agent tot desenul.
    /// </summary>
    internal static readonly Dictionary<string, string> Sectiuni = new()
    {
        ["unitati"] = "unitățile desenului (INSUNITS, formatul, zecimalele, unghiurile)",
        ["straturi"] = "straturile, cu culoarea, tipul și grosimea liniei, tipărirea și starea",
        ["tipuri_linie"] = "tipurile de linie încărcate și scările lor (LTSCALE, PSLTSCALE, MSLTSCALE)",
        ["stiluri_text"] = "stilurile de text (fontul, înălțimea, lățimea)",
        ["stiluri_cota"] = "stilurile de cotă (textul, săgeata, zecimalele, scara)",
        ["stari_straturi"] = "stările de straturi salvate (Layer States)",
        ["proprietati_desen"] = "proprietățile desenului (titlu, autor, proprietățile proprii)",
        ["curente"] = "stratul, stilurile și tipul de linie curente",
        ["stiluri_adnotare"] = "stilurile de multileader și de tabel"
    };

    /// <summary>
    /// A non-blank "sectiune" wins over the "sectiuni" list, so {"sectiune": " unitati ",
    /// "sectiuni": ["straturi"]} asks only for "unitati". The list is used only when it arrives as
    /// a List&lt;object?&gt;.
    /// </summary>
    public static string Citeste(Document doc,
        Dictionary<string, object?> p)
    {
        var cerute = new List<string>();
        var unul = JsonCititor.Text(p, "sectiune");
        // A blank or whitespace-only "sectiune" counts as absent, so the code falls back to the
        // list.
        if (unul != null && unul.Trim().Length > 0)
        {
            cerute.Add(unul.Trim());
        }
        else if (p != null
            && p.TryGetValue("sectiuni", out var v)
            && v is List<object?> l)
        {
            // OfType<string> silently drops nulls and non-strings: ["straturi", 3, null] becomes
            // ["straturi"].
            cerute = l.OfType<string>().ToList();
        }
        // The check is case-sensitive, because Sectiuni uses the default string comparer, so
        // "Straturi" is rejected. One unknown name aborts the whole call before the database is
        // touched.
        var gresite = cerute.Where(x => !Sectiuni.ContainsKey(x)).ToList();
        if (gresite.Count > 0)
        {
            throw new ArgumentException(
                "secțiune necunoscută: " + string.Join(", ", gresite)
                + "; cunosc: " + string.Join(", ", Sectiuni.Keys));
        }

        var j = new JsonScriitor().Obiect();
        // An empty request also covers an absent list or a list holding only non-strings, and it
        // gives the inventory instead of data.
        if (cerute.Count == 0)
        {
            // înventarul secțiunilor disponibile
            j.Cheie("sectiuni").Obiect();
            foreach (var kv in Sectiuni)
            {
                j.Text(kv.Key, kv.Value);
            }
            // The first GataObiect closes the inner "sectiuni" object and the second closes the
            // outer one.
            return j.GataObiect().GataObiect().ToString();
        }

        var db = doc.Database;
        // One transaction serves all sections. It is only read from and is disposed without a
        // commit when the method returns.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        // Distinct keeps the order of first occurrence, so a repeated name adds its key only once.
        foreach (var nume in cerute.Distinct())
        {
            // Each section gets its own writer, so a failure partway through leaves no
            // half-written object in j. Only complete text is embedded through Brut.
            var sj = new JsonScriitor();
            try
            {
                Scrie(db, tr, nume, sj);
                j.Cheie(nume).Brut(sj.ToString());
            }
            // Marcaj de divergență, nu maschare.
            catch (Exception e)
            {
                // The error replaces the section's data under the same key, and the loop goes on
                // with the next section.
                j.Cheie(nume).Obiect()
                    .Text("eroare", e.Message).GataObiect();
            }
        }
        return j.GataObiect().ToString();
    }

    private static void Scrie(Database db, Transaction tr, string nume,
        JsonScriitor j)
    {
        // Each name that Citeste accepts from Sectiuni has a case here.
        switch (nume)
        {
            case "unitati": Unitati(db, j); break;
            case "straturi": Straturi(db, tr, j); break;
            case "tipuri_linie": TipuriLinie(db, tr, j); break;
            case "stiluri_text": StiluriText(db, tr, j); break;
            case "stiluri_cota": StiluriCota(db, tr, j); break;
            case "stari_straturi": StariStraturi(db, j); break;
            case "proprietati_desen": Proprietati(db, j); break;
            case "curente": Curente(db, tr, j); break;
            case "stiluri_adnotare": StiluriAdnotare(db, tr, j); break;
        }
    }

    /// <summary>
    /// Maps readable names to INSUNITS values. A drawing unit not listed here is reported by Cheie
    /// through its enum name.
    /// </summary>
    internal static readonly Dictionary<string, UnitsValue> UnitatiLungime = new()
    {
        ["mm"] = UnitsValue.Millimeters,
        ["cm"] = UnitsValue.Centimeters,
        ["dm"] = UnitsValue.Decimeters,
        ["m"] = UnitsValue.Meters,
        ["km"] = UnitsValue.Kilometers,
        ["inch"] = UnitsValue.Inches,
        ["ft"] = UnitsValue.Feet,
        ["nespecificat"] = UnitsValue.Undefined
    };

    /// <summary>
    /// These integers are compared against db.Lunits. For example, 2 is reported as "zecimal" and
    /// an unlisted 6 is reported as "6".
    /// </summary>
    internal static readonly Dictionary<string, int> FormateLungime = new()
    {
        // UnitsFormatEnum: Scientific, Decimal, Engineering, Architectural, Fractional
        ["stiintific"] = 1,
        ["zecimal"] = 2,
        ["inginerie"] = 3,
        ["arhitectura"] = 4,
        ["fractii"] = 5
    };

    /// <summary>
    /// These integers are compared against db.Aunits in the same way.
    /// </summary>
    internal static readonly Dictionary<string, int> FormateUnghi = new()
    {
        // AngularUnitsFormatEnum
        ["grade"] = 0,
        ["grade_minute_secunde"] = 1,
        ["gradiani"] = 2,
        ["radiani"] = 3,
        ["topografic"] = 4
    };

    /// <summary>Cheia dicționarului pentru o valoare; dacă valoarea nu
    /// are cheie, se dă valoarea însăși ca text.</summary>
    private static string Cheie<T>(Dictionary<string, T> d, T v) =>
        d.FirstOrDefault(x => EqualityComparer<T>.Default.Equals(x.Value, v))
            .Key ?? v.ToString()!;

    /// <summary>
    /// Each code is mapped back to a name through Cheie. For example, Insunits Millimeters gives
    /// "mm". Any Measurement value other than Metric is reported as "imperial".
    /// </summary>
    private static void Unitati(Database db, JsonScriitor j)
    {
        j.Obiect()
            .Text("lungime", Cheie(UnitatiLungime, db.Insunits))
            .Text("format", Cheie(FormateLungime, db.Lunits))
            .Intreg("zecimale", db.Luprec)
            .Text("unghi", Cheie(FormateUnghi, db.Aunits))
            .Intreg("zecimale_unghi", db.Auprec)
            .Text("sistem", db.Measurement == MeasurementValue.Metric
                ? "metric" : "imperial")
            .GataObiect();
    }

    /// <summary>Culoarea ca text citibil: indicele ACI, ByLayer, ByBlock
    /// sau #RRGGBB; fără culoare dă textul gol.</summary>
    internal static string Culoare(Autodesk.AutoCAD.Colors.Color? c)
    {
        // The checks run in order: a missing color gives "", then an ACI index, ByLayer and
        // ByBlock. Any other color is written as uppercase hex, so RGB (255,128,0) gives
        // "#FF8000".
        if (c == null)
        {
            return "";
        }
        if (c.IsByAci)
        {
            return c.ColorIndex.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }
        if (c.IsByLayer)
        {
            return "ByLayer";
        }
        if (c.IsByBlock)
        {
            return "ByBlock";
        }
        return "#" + c.Red.ToString("X2") + c.Green.ToString("X2")
            + c.Blue.ToString("X2");
    }

    /// <summary>Grosimea stratului în milimetri; valorile negative
    /// (ByLayer, ByBlock, implicita) dau –1.</summary>
    internal static double GrosimeMm(LineWeight lw)
    {
        // LineWeight values are hundredths of a millimetre, so LineWeight025 (25) gives 0.25.
        return (int)lw >= 0 ? (int)lw / 100.0 : -1;
    }

    /// <summary>
    /// Writes the current layer name, a list of layer objects and "numar", the count of
    /// non-dependent layers.
    /// </summary>
    private static void Straturi(Database db, Transaction tr,
        JsonScriitor j)
    {
        var tabel = (LayerTable)tr.GetObject(db.LayerTableId,
            OpenMode.ForRead);
        var curent = ((LayerTableRecord)tr.GetObject(db.Clayer,
            OpenMode.ForRead)).Name;
        j.Obiect().Text("curent", curent).Cheie("lista").Lista();
        var n = 0;
        foreach (ObjectId id in tabel)
        {
            var strat = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Xref-dependent layers are left out of both the list and the count.
            if (strat.IsDependent)
            {
                continue;
            }
            // Dependent layers are skipped before counting and do not use up the 1000 limit. Past
            // 1000 the layers are only counted, so "numar" is the true count.
            if (++n > 1000)
            {
                continue;
            }
            j.Obiect()
                .Text("nume", strat.Name)
                .Text("culoare", Culoare(strat.Color))
                .Text("tip_linie", ((LinetypeTableRecord)tr.GetObject(
                    strat.LinetypeObjectId, OpenMode.ForRead)).Name);
            // A negative weight is written as the text "implicită" instead of a number, so the
            // type of "grosime_mm" varies between layers.
            var mm = GrosimeMm(strat.LineWeight);
            if (mm >= 0)
            {
                j.Numar("grosime_mm", mm, 2);
            }
            else
            {
                j.Text("grosime_mm", "implicită");
            }
            // "pornit" is the inverse of IsOff.
            j
                .Bool("tiparit", strat.IsPlottable)
                .Bool("pornit", !strat.IsOff)
                .Bool("inghetat", strat.IsFrozen)
                .Bool("blocat", strat.IsLocked);
            // "descriere" appears only for layers that have a description.
            if (!string.IsNullOrEmpty(strat.Description))
            {
                j.Text("descriere", strat.Description);
            }
            j.GataObiect();
        }
        j.GataLista().Intreg("numar", n).GataObiect();
    }

    private static void TipuriLinie(Database db, Transaction tr,
        JsonScriitor j)
    {
        var tabel = (LinetypeTable)tr.GetObject(db.LinetypeTableId,
            OpenMode.ForRead);
        // The scale settings come before the list of non-dependent linetypes. A null ASCII
        // description is written as "".
        j.Obiect()
            .Numar("ltscale", db.Ltscale, 4)
            .Bool("psltscale", db.Psltscale)
            .Numar("celtscale", db.Celtscale, 4)
            .Cheie("lista").Lista();
        foreach (ObjectId id in tabel)
        {
            var lt = (LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (lt.IsDependent)
            {
                continue;
            }
            j.Obiect()
                .Text("nume", lt.Name)
                .Text("descriere", lt.AsciiDescription ?? "")
                .Numar("lungime_tipar", lt.PatternLength, 4)
                .GataObiect();
        }
        j.GataLista().GataObiect();
    }

    private static void StiluriText(Database db, Transaction tr,
        JsonScriitor j)
    {
        var tabel = (TextStyleTable)tr.GetObject(db.TextStyleTableId,
            OpenMode.ForRead);
        j.Obiect()
            .Text("curent", ((TextStyleTableRecord)tr.GetObject(db.Textstyle,
                OpenMode.ForRead)).Name)
            .Cheie("lista").Lista();
        foreach (ObjectId id in tabel)
        {
            var r = (TextStyleTableRecord)tr.GetObject(id,
                OpenMode.ForRead);
            // Shape-file styles and styles with an empty name are not real text styles for the
            // user, so they are skipped.
            if (r.IsDependent || r.IsShapeFile || r.Name.Length == 0)
            {
                continue;
            }
            // fontul TrueType ales are nume de familie; altfel se dă
            // fișierul fontului
            var font = !string.IsNullOrEmpty(r.Font.TypeFace)
                ? r.Font.TypeFace : r.FileName;
            // The oblique angle is stored in radians and converted here, so 0.2618 rad is written
            // as 15.00.
            j.Obiect()
                .Text("nume", r.Name)
                .Text("font", font)
                .Numar("inaltime", r.TextSize, 4)
                .Numar("latime", r.XScale, 3)
                .Numar("oblic_grade", r.ObliquingAngle * 180.0 / Math.PI, 2)
                .Bool("adnotativ", r.Annotative
                    == AnnotativeStates.True)
                .GataObiect();
        }
        j.GataLista().GataObiect();
    }

    /// Săgeata cotei e un bloc; fără bloc e săgeata implicită,
    /// închisă și plină.
    internal static string Sageata(Transaction tr, ObjectId id)
    {
        // A null block id means the default arrowhead, reported as "inchisa_plina". Otherwise the
        // result is the name of the arrow block.
        return id.IsNull
            ? "inchisa_plina"
            : ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
    }

    private static void StiluriCota(Database db, Transaction tr,
        JsonScriitor j)
    {
        var tabel = (DimStyleTable)tr.GetObject(db.DimStyleTableId,
            OpenMode.ForRead);
        j.Obiect()
            .Text("curent", ((DimStyleTableRecord)tr.GetObject(
                db.Dimstyle, OpenMode.ForRead)).Name)
            .Cheie("lista").Lista();
        foreach (ObjectId id in tabel)
        {
            var r = (DimStyleTableRecord)tr.GetObject(id,
                OpenMode.ForRead);
            if (r.IsDependent)
            {
                continue;
            }
            // A dimension style without its own text style writes "" for "stil_text".
            j.Obiect()
                .Text("nume", r.Name)
                .Numar("inaltime_text", r.Dimtxt, 4)
                .Numar("sageata", r.Dimasz, 4)
                .Text("sageata_tip", Sageata(tr, r.Dimblk))
                .Intreg("zecimale", r.Dimdec)
                .Numar("scara", r.Dimscale, 4)
                .Numar("decalaj_text", r.Dimgap, 4)
                .Numar("extensie", r.Dimexe, 4)
                .Numar("departare", r.Dimexo, 4)
                .Numar("factor_lungime", r.Dimlfac, 6)
                .Text("stil_text", r.Dimtxsty.IsNull
                    ? "" : ((TextStyleTableRecord)tr.GetObject(
                        r.Dimtxsty, OpenMode.ForRead)).Name)
                .Bool("adnotativ", r.Annotative
                    == AnnotativeStates.True)
                .GataObiect();
        }
        j.GataLista().GataObiect();
    }

    /// <summary>
    /// This writer has no transaction parameter, so it opens its own. Passing false to
    /// LayerStatesDictionaryId avoids creating the dictionary, and a drawing without saved states
    /// gives an empty list.
    /// </summary>
    private static void StariStraturi(Database db, JsonScriitor j)
    {
        var lsm = db.LayerStateManager;
        j.Obiect().Cheie("lista").Lista();
        var dictId = lsm.LayerStatesDictionaryId(false);
        if (!dictId.IsNull)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var dictio = (DBDictionary)tr.GetObject(dictId, OpenMode.ForRead);
            // enumerarea dicționarului dă numele stărilor
            foreach (DBDictionaryEntry e in dictio)
            {
                // The single-argument Text writes a list item, here the name of the saved state.
                j.Text(e.Key);
            }
        }
        j.GataLista().GataObiect();
    }

    private static void Proprietati(Database db, JsonScriitor j)
    {
        var si = db.SummaryInfo;
        j.Obiect()
            .Text("titlu", si.Title)
            .Text("subiect", si.Subject)
            .Text("autor", si.Author)
            .Text("cuvinte_cheie", si.Keywords)
            .Text("comentarii", si.Comments)
            .Text("salvat_de", si.LastSavedBy)
            .Cheie("proprii").Obiect();
        var proprii = si.CustomProperties;
        // Both keys and values of custom properties are converted to strings, so a non-text value
        // appears in its ToString form.
        while (proprii.MoveNext())
        {
            j.Text(Convert.ToString(proprii.Key)!,
                Convert.ToString(proprii.Value)!);
        }
        j.GataObiect().GataObiect();
    }

    private static void Curente(Database db, Transaction tr,
        JsonScriitor j)
    {
        // Each name is read from the record that the current-setting id points to in the shared
        // transaction.
        j.Obiect()
            .Text("strat", ((LayerTableRecord)tr.GetObject(db.Clayer,
                OpenMode.ForRead)).Name)
            .Text("stil_text", ((TextStyleTableRecord)tr.GetObject(
                db.Textstyle, OpenMode.ForRead)).Name)
            .Text("stil_cota", ((DimStyleTableRecord)tr.GetObject(
                db.Dimstyle, OpenMode.ForRead)).Name)
            .Text("tip_linie", ((LinetypeTableRecord)tr.GetObject(
                db.Celtype, OpenMode.ForRead)).Name)
            .Text("culoare", Culoare(db.Cecolor))
            .Numar("dimscale", db.Dimscale, 4)
            .Numar("textsize", db.Textsize, 4);
        // fără desen anotativ nu e scară de adnotare; în loc să se abandoneze
        // toate `curente`, se trece peste acest câmp
        try
        {
            // A null scale gives "", and any exception leaves the field out. The object is still
            // closed normally afterwards.
            j.Text("scara_adnotare",
                db.Cannoscale?.Name ?? "");
        }
        catch
        {
        }
        j.GataObiect();
    }

    private static void StiluriAdnotare(Database db, Transaction tr,
        JsonScriitor j)
    {
        j.Obiect();
        // This local function writes a list of entry names under cheie, reusing j and the shared
        // transaction. A null dictionary id gives an empty list.
        void Dictionar(string cheie, ObjectId id)
        {
            j.Cheie(cheie).Lista();
            if (!id.IsNull)
            {
                var dictio = (DBDictionary)tr.GetObject(id,
                    OpenMode.ForRead);
                foreach (DBDictionaryEntry e in dictio)
                {
                    j.Text(e.Key);
                }
            }
            j.GataLista();
        }
        Dictionar("multileader", db.MLeaderStyleDictionaryId);
        Dictionar("tabel", db.TableStyleDictionaryId);
        j.GataObiect();
    }

}
