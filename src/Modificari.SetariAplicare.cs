/*
 * Applies drawing-setting operations to an open AutoCAD database inside the caller's transaction.
 * AplicaSetare chooses a branch from the operation's section and action, then reads its parameter
 * dictionary to change units, layers, linetypes, text and dimension styles, summary properties,
 * layer states or current values. Layer create and edit both go through SchimbaStrat, and named
 * dimension arrows resolve through SageataBloc, which briefly sets DIMBLK and then restores it.
 * Importa opens another DWG as a side database and clones selected table or dictionary entries,
 * using Intrari and Nume to list and filter names. SalveazaSablon saves the document as a template
 * over COM and writes the outcome into o.Atentie instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace BriveTro.AutoCad;

/// Setările desenului deschis: unități, straturi, tipuri de linie, stiluri, stări de straturi,
/// proprietăți, valori curente, importul din alt desen și salvarea ca șablon.
internal static partial class Modificari {
    /// aplică o setare după secțiune și acțiune
    private static void AplicaSetare(Database db, Transaction tr, Op o) {
        // Throughout the switch, a missing or empty parameter leaves that setting unchanged; only
        // keys that are present and non-empty are written.
        var p = o.P;
        string act = Act(o);
        switch (Sec(o)) {
            case "unitati":
                // The unit name is trimmed and lowercased before the dictionary lookup, so "MM "
                // finds the "mm" key; an unknown name makes the indexer throw.
                string lg = T(p, "lungime").Trim().ToLowerInvariant();
                if (lg.Length > 0) {
                    db.Insunits = SetariDesen.UnitatiLungime[lg];
                    // Measurement changes only for the listed names: "cm" switches to Metric, "ft"
                    // to English, and any other mapped unit keeps the current measurement.
                    if (lg is "mm" or "cm" or "dm" or "m" or "km") db.Measurement = MeasurementValue.Metric;
                    else if (lg is "inch" or "ft") db.Measurement = MeasurementValue.English;
                }
                string fo = T(p, "format").Trim().ToLowerInvariant();
                if (fo.Length > 0) db.Lunits = SetariDesen.FormateLungime[fo];
                // Precision is written only when the value reads as an integer, so a missing
                // "zecimale" keeps the existing Luprec.
                if (JsonCititor.Intreg(p, "zecimale") is { } ze) db.Luprec = ze;
                string un = T(p, "unghi").Trim().ToLowerInvariant();
                if (un.Length > 0) db.Aunits = SetariDesen.FormateUnghi[un];
                if (JsonCititor.Intreg(p, "zecimale_unghi") is { } zu) db.Auprec = zu;
                break;

            case "straturi":
                if (act == "creeaza") {
                    var l = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    // The new record is added to the table and then registered with the
                    // transaction, so it is committed together with the edits that SchimbaStrat
                    // makes afterwards.
                    var strat = new LayerTableRecord { Name = T(p, "nume").Trim() };
                    l.Add(strat);
                    tr.AddNewlyCreatedDBObject(strat, true);
                    SchimbaStrat(db, tr, strat, p);
                }
                else {
                    var toate = StraturiDupa(db, tr, p);
                    if (act == "sterge") {
                        // Only the first returned layer is erased, and the break skips the
                        // property edits and the rename below.
                        toate[0].UpgradeOpen();
                        toate[0].Erase(); // stratul curent se refuză singur
                        break;
                    }
                    // Every matched layer is upgraded to write and receives the same property set.
                    foreach (var l in toate) {
                        l.UpgradeOpen();
                        SchimbaStrat(db, tr, l, p);
                    }
                    // The rename applies only to the first matched layer, after its properties
                    // have been changed.
                    if (T(p, "nume_nou").Length > 0) {
                        SymbolUtilityServices.ValidateSymbolName(T(p, "nume_nou"), false);
                        toate[0].Name = T(p, "nume_nou").Trim();
                    }
                }
                break;

            case "tipuri_linie":
                if (act == "incarca") {
                    var lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    var deja = new List<string>();
                    var lipsa = new List<string>();
                    // Names already in the linetype table are only reported; each other name is
                    // loaded, and a load that throws is recorded in lipsa instead of stopping the
                    // loop.
                    foreach (string tip in Texte(p, "nume")) {
                        if (lt.Has(tip)) deja.Add(tip);
                        else
                            try {
                                db.LoadLineTypeFile(tip, FisierLin(db, p));
                            }
                            catch {
                                lipsa.Add(tip);
                            }
                    }
                    // The warning is built only when there is something to report; for example,
                    // deja = [DASHED] and lipsa = [] gives just "Erau deja încărcate: DASHED. ".
                    if (deja.Count > 0 || lipsa.Count > 0)
                        o.Atentie = (deja.Count > 0 ? $"Erau deja încărcate: {string.Join(", ", deja)}. " : "") +
                                    (lipsa.Count > 0 ? $"Nu sunt în {FisierLin(db, p)}: {string.Join(", ", lipsa)}." : "");
                }
                else {
                    // Any action other than "incarca" changes only the global linetype scale and
                    // the paper-space scaling flag.
                    if (D(p, "ltscale") is { } sc) db.Ltscale = sc;
                    if (JsonCititor.Bool(p, "psltscale") is { } pl) db.Psltscale = pl;
                }
                break;

            case "stiluri_text":
                // The table is opened for write because the create branch adds a record to it;
                // other actions look the style up by its trimmed name.
                var ts = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
                TextStyleTableRecord stil;
                if (act == "creeaza") {
                    stil = new TextStyleTableRecord { Name = T(p, "nume").Trim() };
                    ts.Add(stil);
                    tr.AddNewlyCreatedDBObject(stil, true);
                }
                else stil = (TextStyleTableRecord)tr.GetObject(ts[T(p, "nume").Trim()], OpenMode.ForWrite);
                string fnt = T(p, "font").Trim();
                if (fnt.Length > 0) {
                    // The .shx suffix is matched case-insensitively. "romans.SHX" becomes the
                    // style file and clears the TrueType descriptor, while "Arial" is set as the
                    // typeface.
                    if (fnt.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)) {
                        stil.FileName = fnt; // font-ul AutoCAD, nu TrueType
                        stil.Font = new FontDescriptor("", false, false, 0, 0);
                    }
                    else stil.Font = new FontDescriptor(fnt, false, false, 0, 0);
                }
                if (D(p, "inaltime") is { } ih) stil.TextSize = ih;
                if (D(p, "latime") is { } latime) stil.XScale = latime;
                if (D(p, "oblic_grade") is { } og) stil.ObliquingAngle = Rad(og);
                if (T(p, "nume_nou").Length > 0) stil.Name = T(p, "nume_nou").Trim();
                // Bool returns a nullable value, so both null and false leave the current text
                // style as it is.
                if (JsonCititor.Bool(p, "curent") == true) db.Textstyle = stil.ObjectId;
                break;

            case "stiluri_cota":
                var ds = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForWrite);
                DimStyleTableRecord cota;
                if (act == "creeaza") {
                    cota = new DimStyleTableRecord();
                    // The new style copies "din" when that is given, otherwise the current
                    // dimension style. The name is assigned after CopyFrom so the copied name does
                    // not stay.
                    var stilSursa = T(p, "din").Length > 0 ? ds[T(p, "din")] : db.Dimstyle;
                    cota.CopyFrom((DimStyleTableRecord)tr.GetObject(stilSursa, OpenMode.ForRead));
                    cota.Name = T(p, "nume").Trim();
                    ds.Add(cota);
                    tr.AddNewlyCreatedDBObject(cota, true);
                }
                else cota = (DimStyleTableRecord)tr.GetObject(ds[T(p, "nume").Trim()], OpenMode.ForWrite);
                if (D(p, "inaltime_text") is { } ct) cota.Dimtxt = ct;
                if (D(p, "sageata") is { } sa) cota.Dimasz = sa;
                if (D(p, "scara") is { } sd) cota.Dimscale = sd;
                if (D(p, "decalaj_text") is { } dg) cota.Dimgap = dg;
                if (D(p, "extensie") is { } ex) cota.Dimexe = ex;
                if (D(p, "departare") is { } dp) cota.Dimexo = dp;
                if (D(p, "factor_lungime") is { } fl) cota.Dimlfac = fl;
                if (JsonCititor.Intreg(p, "zecimale") is { } dz) cota.Dimdec = dz;
                if (T(p, "stil_text").Length > 0)
                    cota.Dimtxsty = DinTabel(tr, db.TextStyleTableId, T(p, "stil_text"), "stilul de text");
                // "inchisa_plina" maps to a null DIMBLK; any other name is turned into a block
                // through SageataBloc.
                string tipSageata = T(p, "sageata_tip").Trim();
                if (tipSageata.Length > 0) {
                    cota.Dimblk = tipSageata.Equals("inchisa_plina", StringComparison.OrdinalIgnoreCase)
                        ? ObjectId.Null // vârful pe care-l știe toată lumea
                        : SageataBloc(db, tipSageata); // numele AutoCAD-ului (blocul _Dot, _Open...)
                    cota.Dimsah = false; // altfel contează săgețile separate, nu aceasta
                }
                if (JsonCititor.Bool(p, "curent") == true) {
                    // fără SetDimstyleData, variabilele de cotare curente rămân cele vechi
                    db.Dimstyle = cota.ObjectId;
                    db.SetDimstyleData(cota);
                }
                break;

            case "proprietati_desen":
                // The builder starts from the existing summary info, so fields with no value in p
                // keep their current text.
                var info = new DatabaseSummaryInfoBuilder(db.SummaryInfo);
                if (T(p, "titlu").Length > 0) info.Title = T(p, "titlu");
                if (T(p, "subiect").Length > 0) info.Subject = T(p, "subiect");
                if (T(p, "autor").Length > 0) info.Author = T(p, "autor");
                if (T(p, "cuvinte_cheie").Length > 0) info.Keywords = T(p, "cuvinte_cheie");
                if (T(p, "comentarii").Length > 0) info.Comments = T(p, "comentarii");
                // Each custom property is removed before it is added, which replaces existing
                // keys. Values are converted with the invariant culture, so 2.5 is stored as
                // "2.5".
                if (p.TryGetValue("proprii", out var pr) && pr is Dictionary<string, object?> prd)
                    foreach (var kv in prd) {
                        if (info.CustomPropertyTable.Contains(kv.Key)) info.CustomPropertyTable.Remove(kv.Key);
                        info.CustomPropertyTable.Add(kv.Key,
                            Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                    }
                // Changes made on the builder take effect only after it is written back to
                // db.SummaryInfo.
                db.SummaryInfo = info.ToDatabaseSummaryInfo();
                break;

            case "stari_straturi":
                var lsm = db.LayerStateManager;
                string numeStare = T(p, "nume").Trim();
                // The same mask is used for saving and restoring, so a restore applies exactly the
                // seven properties that were captured.
                const LayerStateMasks tot =
                    LayerStateMasks.On | LayerStateMasks.Frozen | LayerStateMasks.Locked
                    | LayerStateMasks.Plot | LayerStateMasks.LineType | LayerStateMasks.Color
                    | LayerStateMasks.LineWeight;
                if (act == "salveaza") {
                    // Saving over an existing name deletes the old state first, which makes
                    // "salveaza" an overwrite.
                    if (lsm.HasLayerState(numeStare)) lsm.DeleteLayerState(numeStare);
                    lsm.SaveLayerState(
                        numeStare, tot, ObjectId.Null);
                }
                else if (act == "restaureaza") {
                    lsm.RestoreLayerState(numeStare, ObjectId.Null, 0, tot);
                }
                else lsm.DeleteLayerState(numeStare);
                break;

            case "curente":
                // The result of Strat is used as the key into the layer table to obtain the id
                // that is set as the current layer.
                if (T(p, "strat").Length > 0)
                    db.Clayer = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[
                        Strat(db, tr, T(p, "strat"), trebuie: true)];
                if (T(p, "stil_text").Length > 0)
                    db.Textstyle = DinTabel(tr, db.TextStyleTableId, T(p, "stil_text"), "stilul de text");
                if (T(p, "stil_cota").Length > 0) {
                    var cid = DinTabel(tr, db.DimStyleTableId, T(p, "stil_cota"), "stilul de cotă");
                    db.Dimstyle = cid;
                    // As in the create branch, SetDimstyleData copies the style's variables into
                    // the current ones after Dimstyle is set.
                    db.SetDimstyleData((DimStyleTableRecord)tr.GetObject(cid, OpenMode.ForRead));
                }
                if (T(p, "tip_linie").Length > 0)
                    db.Celtype = DinTabel(tr, db.LinetypeTableId, T(p, "tip_linie"), "tipul de linie");
                if (CuloareDin(p) is { } cul) db.Cecolor = cul;
                break;

            case "import_atribute":
                // Importa returns a summary for each type, which is passed back as the operation's
                // warning.
                o.Atentie = Importa(db, tr, p);
                break;
        }
    }

    /// <summary>
    /// Each layer property is written only when its key is present. "pornit" is inverted because
    /// the record stores IsOff.
    /// </summary>
    private static void SchimbaStrat(Database db, Transaction tr, LayerTableRecord l, Dictionary<string, object?> p) {
        if (CuloareDin(p) is { } cul) l.Color = cul;
        if (GrosimeDin(p) is { } g) l.LineWeight = g;
        if (T(p, "tip_linie").Length > 0) l.LinetypeObjectId = DinTabel(tr, db.LinetypeTableId, T(p, "tip_linie"), "tipul de linie");
        if (JsonCititor.Bool(p, "tiparit") is { } tiparit) l.IsPlottable = tiparit;
        if (JsonCititor.Bool(p, "pornit") is { } por) l.IsOff = !por;
        if (JsonCititor.Bool(p, "inghetat") is { } inh) l.IsFrozen = inh;
        if (JsonCititor.Bool(p, "blocat") is { } blo) l.IsLocked = blo;
        if (T(p, "descriere").Length > 0) l.Description = T(p, "descriere");
    }

    /// săgețile sunt blocuri „_DotSmall”, „_Open30”, „_Closedblank” — AutoCAD le aduce în desen
    /// când sunt puse în DIMBLK; de acolo le iau după nume
    private static ObjectId SageataBloc(Database db, string nume) {
        // A leading underscore is added when missing, so "Dot" becomes "_Dot", the block name
        // AutoCAD uses.
        if (!nume.StartsWith("_")) nume = "_" + nume;
        // The previous DIMBLK is saved and restored in finally, so the drawing's own arrow setting
        // survives this lookup. An empty previous value is restored as ".", and a failed restore
        // is ignored.
        var dimblkVechi = Application.GetSystemVariable("DIMBLK") as string;
        try {
            Application.SetSystemVariable("DIMBLK", nume);
        }
        catch (Exception ex) {
            // A name AutoCAD rejects is rethrown with the arrow name, and finally still restores
            // DIMBLK.
            throw new InvalidOperationException($"săgeata „{nume}” nu există ({ex.Message})");
        }
        finally {
            try {
                Application.SetSystemVariable("DIMBLK", string.IsNullOrEmpty(dimblkVechi) ? "." : dimblkVechi);
            }
            catch { }
        }

        // blocul a fost adus de DIMBLK; îl caut după nume
        using var ot = db.TransactionManager.StartOpenCloseTransaction();
        // A separate open-close transaction reads the block table after DIMBLK has run. Null is
        // returned if no block with that name exists.
        var bt = (BlockTable)ot.GetObject(db.BlockTableId, OpenMode.ForRead);
        return bt.Has(nume) ? bt[nume] : ObjectId.Null;
    }

    /// aduce din alt dwg straturi, tipuri de linie, stiluri și blocuri, cu tot cu ce e atârnat
    /// de ele (WblockCloneObjects).
    private static string Importa(Database db, Transaction tr, Dictionary<string, object?> p) {
        // An empty "tipuri" list means every entry of TipuriImport.
        var tipuri = Texte(p, "tipuri");
        if (tipuri.Count == 0) tipuri = TipuriImport.ToList();
        var nume = Texte(p, "nume");
        var suprascrie = JsonCititor.Bool(p, "suprascrie") ?? false;
        var note = new List<string>();

        // The source is a side database with no default contents and no document. CloseInput(true)
        // reads it fully so the file is released while the clones are made.
        using var sursa = new Database(false, true);
        sursa.ReadDwgFile(T(p, "sursa"), FileOpenMode.OpenForReadAndAllShare, true, "");
        sursa.CloseInput(true);
        using var ot = sursa.TransactionManager.StartOpenCloseTransaction();

        foreach (var tip in tipuri) {
            // Any type name not listed falls to the table-style dictionaries.
            var (src, dest) = tip switch {
                "straturi" => (sursa.LayerTableId, db.LayerTableId),
                "tipuri_linie" => (sursa.LinetypeTableId, db.LinetypeTableId),
                "stiluri_text" => (sursa.TextStyleTableId, db.TextStyleTableId),
                "stiluri_cota" => (sursa.DimStyleTableId, db.DimStyleTableId),
                "blocuri" => (sursa.BlockTableId, db.BlockTableId),
                "stiluri_multileader" => (sursa.MLeaderStyleDictionaryId, db.MLeaderStyleDictionaryId),
                _ => (sursa.TableStyleDictionaryId, db.TableStyleDictionaryId)
            };
            // Existing destination names are gathered case-insensitively, so "WALLS" in the source
            // counts as already present when "Walls" exists.
            var existente = Nume(tr, dest);
            var ids = new ObjectIdCollection();
            foreach (var (n, id) in Intrari(ot, src, blocuri: tip == "blocuri"))
                if ((nume.Count == 0 || nume.Any(x => Potriveste(n, x))) && (suprascrie || !existente.Contains(n)))
                    ids.Add(id);
            // Types with nothing to copy are reported as "nimic nou" and skip the clone call.
            if (ids.Count == 0) { note.Add($"{tip}: nimic nou"); continue; }
            try {
                // Duplicates are replaced when suprascrie is true and ignored otherwise. A failure
                // is recorded for that type only, and the loop goes on.
                sursa.WblockCloneObjects(
                    ids, dest, new IdMapping(),
                    suprascrie ? DuplicateRecordCloning.Replace : DuplicateRecordCloning.Ignore, false);
                note.Add($"{tip}: {ids.Count} aduse");
            }
            catch (Exception ex) { note.Add($"{tip}: n-au venit ({ex.Message})"); }
        }
        // For example: „Din „baza.dwg”: straturi: 3 aduse; blocuri: nimic nou.”
        return $"Din „{Path.GetFileName(T(p, "sursa"))}”: {string.Join("; ", note)}.";
    }

    private static HashSet<string> Nume(Transaction tr, ObjectId tabel) {
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // blocuri is false here, so layouts and anonymous blocks also count as existing names, and
        // no name collision is missed.
        foreach (var (n, _) in Intrari(tr, tabel, blocuri: false)) s.Add(n);
        return s;
    }

    /// `blocuri` = sare peste layout-uri, blocuri anonime și xref-uri, care nu sunt de refolosit
    private static IEnumerable<(string Nume, ObjectId Id)> Intrari(Transaction tr, ObjectId tabel, bool blocuri) {
        // stilurile de multileader și de tabel stau într-un DBDictionary, nu într-un SymbolTable
        if (tr.GetObject(tabel, OpenMode.ForRead) is DBDictionary dict) {
            // Dictionary entries are yielded without the reserved-name and dependency filters that
            // apply to symbol tables.
            foreach (DBDictionaryEntry e in dict) yield return (e.Key, e.Value);
            yield break;
        }
        foreach (ObjectId id in (SymbolTable)tr.GetObject(tabel, OpenMode.ForRead)) {
            var r = (SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Records that depend on an external reference are skipped.
            if (r.IsDependent) continue;
            if (blocuri && r is BlockTableRecord btr && (btr.IsLayout || btr.IsAnonymous || btr.IsFromExternalReference)) continue;
            // Built-in names such as layer 0, Defpoints and the ByLayer, ByBlock and Continuous
            // linetypes are skipped in every table, so they are never imported or counted.
            if (r.Name == "0" || r.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase) ||
                r.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ||
                r.Name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) ||
                r.Name.Equals("Continuous", StringComparison.OrdinalIgnoreCase)) continue;
            yield return (r.Name, id);
        }
    }

    private static void SalveazaSablon(Document doc, Op o) {
        var dest = CaleSablon(o.P);
        try {
            // accoreconsole nu are interfață, deci nici Save As prin COM
            if (System.Diagnostics.Process.GetCurrentProcess().ProcessName
                .IndexOf("accoreconsole", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidOperationException("AutoCAD fără interfață (Core Console) n-are Save As prin COM");
            // The target folder is created first, so a new template path does not fail on a
            // missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // An existing template is deleted only when suprascrie is true; otherwise it stays and
            // nothing is saved.
            if (File.Exists(dest) && (JsonCititor.Bool(o.P, "suprascrie") ?? false)) File.Delete(dest);
            else if (File.Exists(dest)) throw new IOException($"există deja „{dest}”");
            // SaveAs is invoked late-bound on the COM document object.
            var acad = doc.GetAcadDocument();
            // 66 = ac2018_Template, „AutoCAD Drawing Template"
            acad.GetType().InvokeMember(
                "SaveAs", BindingFlags.InvokeMethod, null, acad, [dest, 66]);
            // The new note is appended to any earlier warning and trimmed, so an empty earlier
            // warning leaves no leading space.
            o.Atentie = $"{o.Atentie} Am salvat „{dest}”; desenul deschis acum E șablonul.".Trim();
        }
        catch (Exception ex) {
            // Any failure, including the Core Console check and an existing file, ends up here. It
            // is reported together with the manual steps instead of being rethrown, so the other
            // operations still count as done.
            o.Atentie = ($"{o.Atentie} Șablonul NU s-a salvat ({ex.Message}); restul s-a făcut. " +
                         "Salvează-l din AutoCAD: Save As > AutoCAD Drawing Template (*.dwt).").Trim();
        }
    }
}
