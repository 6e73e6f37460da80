using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BriveTro.AutoCad;

/// <summary>Scoate planșele desenului ca documente utilizabile afară: PDF, DXF sau DWG, per planșă.</summary>
/// <remarks>
/// PDF-ul iese cu driver-ul DWG To PDF, câte un fișier pe planșă, pe hârtia planșei dacă driver-ul
/// o are, altfel pe A3 full-bleed. Modelul, când e cerut, iese pe A3, potrivit pe foaie și centrat.
/// DXF/DWG iau desenul întreg.
/// </remarks>
internal static class Planse
{
    /// <summary>
    /// This is the canonical media name, as the DWG To PDF driver lists it, used when a sheet's own
    /// paper is not available.
    /// </summary>
    private const string A3 = "ISO_full_bleed_A3_(420.00_x_297.00_MM)";

    private static string NumeFisier(string nume)
    {
        // Characters that are invalid in file names become '_'.
        return new string(nume.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".pdf";
    }

    internal static string IaPlanse(Document doc, Dictionary<string, object?>? p)
    {
        var fmt = (JsonCititor.Text(p, "format") ?? "").Trim().ToLowerInvariant();
        // DXF and DWG export the whole drawing, and `planse` and `model` are ignored for them.
        if (fmt == "dxf" || fmt == "dwg") return CopieDesen(doc, fmt);
        if (fmt.Length > 0 && fmt != "pdf") throw new ArgumentException("`format`: pdf, dxf sau dwg");

        // A plot that is already running would conflict with the publish engine used below.
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            throw new InvalidOperationException("AutoCAD tipareste deja ceva; incearca dupa ce termina");

        // Ce planșe cere omul: pe nume, ori toate (fără `planse`).
        var cerute = new List<string>();
        // Non-string entries are converted to text, and empty names are skipped.
        if (p != null && p.TryGetValue("planse", out var pl) && pl is List<object?> lst)
            cerute = lst.Select(x => Convert.ToString(x) ?? "").Where(x => x.Length > 0).ToList();

        // Cu `model`, se tipărește Modelul în locul planșelor.
        var model = JsonCititor.Bool(p, "model") ?? false;

        var layouturi = new List<Info>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead))
            {
                var l = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
                layouturi.Add(new Info { Nume = l.LayoutName, Id = e.Value, Ordine = l.TabOrder, Model = l.ModelType });
            }
            tr.Commit();
        }
        // Files and errors follow the tab order of the drawing.
        layouturi.Sort((a, b) => a.Ordine.CompareTo(b.Ordine));

        // Ce se tipărește: modelul dacă l-au cerut, ori toate planșele dacă nu s-a cerut
        // nimic anume, ori exact ce s-a cerut.
        List<Info> deTiparit;
        var erori = new List<string>();
        // With `model`, only the Model layout is printed, even if sheets were also named.
        if (model) deTiparit = layouturi.Where(x => x.Model).Take(1).ToList();
        else if (cerute.Count == 0)
        {
            deTiparit = layouturi.Where(x => !x.Model).ToList();
        }
        else
        {
            // Names match case-insensitively. Unknown names become errors, but the known ones are
            // still printed.
            deTiparit = layouturi.Where(x => cerute.Any(n => string.Equals(n, x.Nume, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var n in cerute)
                if (!layouturi.Any(x => string.Equals(n, x.Nume, StringComparison.OrdinalIgnoreCase)))
                    erori.Add(n + ": nu exista in desen");
        }
        // Nothing selected and no errors means the drawing has no paper layouts.
        if (deTiparit.Count == 0 && erori.Count == 0)
            erori.Add("desenul n-are layout-uri de tiparit (doar Model): cere `model`");

        // A fresh folder per call keeps files from different calls apart.
        var iesire = Path.Combine(Path.GetTempPath(), "BriveTro", "planse", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(iesire);

        var fisiere = new List<KeyValuePair<string, string>>();

        // Tipărirea în fundal se oprește pe durata exportului, ca PDF-ul să fie gata când
        // se verifică. La sfârșit se pun la loc planșa curentă și setarea.
        var fundalVechi = AcApp.GetSystemVariable("BACKGROUNDPLOT");
        // These values are saved before anything is changed, so the finally block can restore
        // them.
        var layoutVechi = LayoutManager.Current.CurrentLayout;
        try
        {
            // With background plotting off, the plot finishes before the file check below.
            AcApp.SetSystemVariable("BACKGROUNDPLOT", 0);

            foreach (var li in deTiparit)
            {
                // A failure on one sheet is recorded and the loop moves on to the next.
                try
                {
                    var caleFisier = Path.Combine(iesire, NumeFisier(li.Nume));

                    // Setările de tipar ale planșei se copiază și se trec pe DWG To PDF. Hârtia
                    // rămâne a planșei dacă driver-ul o are; altfel A3.
                    PlotSettings settings;
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var l = (Layout)tr.GetObject(li.Id, OpenMode.ForRead);
                        // The layout becomes current for the plot, and the previous one is
                        // restored in the finally block.
                        LayoutManager.Current.CurrentLayout = li.Nume;
                        settings = new PlotSettings(l.ModelType);
                        settings.CopyFrom(l);
                        var pv = PlotSettingsValidator.Current;
                        // The paper name is read before the device changes, because the new device
                        // may not offer it.
                        var hartie = settings.CanonicalMediaName;
                        pv.SetPlotConfigurationName(settings, "DWG To PDF.pc3", null);
                        // The media list reflects DWG To PDF only after the lists are refreshed.
                        pv.RefreshLists(settings);
                        var hartiiPDF = pv.GetCanonicalMediaNameList(settings).Cast<string>().ToList();
                        if (li.Model)
                        {
                            // Modelul se tipărește pe A3: întinderea desenului, potrivită pe foaie și centrată.
                            pv.SetCanonicalMediaName(settings, A3);
                            pv.SetPlotType(settings, Autodesk.AutoCAD.DatabaseServices.PlotType.Extents);
                            pv.SetUseStandardScale(settings, true);
                            pv.SetStdScaleType(settings, StdScaleType.ScaleToFit);
                            pv.SetPlotCentered(settings, true);
                        }
                        else
                        {
                            pv.SetCanonicalMediaName(settings,
                                hartiiPDF.Any(x => string.Equals(x, hartie, StringComparison.OrdinalIgnoreCase)) ? hartie : A3);
                        }
                        tr.Commit();
                    }

                    // Validarea potrivește hârtia cu ce are driver-ul.
                    var info = new PlotInfo { Layout = li.Id, OverrideSettings = settings };
                    new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);

                    using (settings)
                    using (var eng = PlotFactory.CreatePublishEngine())
                    {
                        eng.BeginPlot(null, null);
                        // One copy is plotted to file, to `caleFisier`.
                        eng.BeginDocument(info, doc.Name, null, 1, true, caleFisier);
                        using (var pageInfo = new PlotPageInfo())
                            eng.BeginPage(pageInfo, info, true, null);
                        eng.BeginGenerateGraphics(null);
                        eng.EndGenerateGraphics(null);
                        eng.EndPage(null);
                        eng.EndDocument(null);
                        eng.EndPlot(null);
                    }

                    var fi = new FileInfo(caleFisier);
                    // A missing or empty file counts as a failed sheet.
                    if (fi.Exists && fi.Length > 0) fisiere.Add(new KeyValuePair<string, string>(li.Nume, caleFisier));
                    else erori.Add(li.Nume + ": PDF-ul n-a iesit");
                }
                catch (System.Exception ex)
                {
                    erori.Add(li.Nume + ": " + ex.Message);
                    Jurnal.Scrie("ia_planse: " + li.Nume + ": " + ex);
                }
            }
        }
        finally
        {
            // The nested finally restores BACKGROUNDPLOT even if restoring the layout throws.
            try { LayoutManager.Current.CurrentLayout = layoutVechi; }
            finally { AcApp.SetSystemVariable("BACKGROUNDPLOT", fundalVechi); }
        }

        var sw = new JsonScriitor().Obiect().Cheie("fisiere").Lista();
        foreach (var kv in fisiere) sw.Obiect().Text("nume", kv.Key).Text("cale", kv.Value).GataObiect();
        sw.GataLista().Cheie("erori").Lista();
        foreach (var e in erori) sw.Text(e);
        return sw.GataLista().GataObiect().ToString();
    }

    /// <summary>
    /// Copie a desenului tot (toate planșele, modelul și straturile), în DXF ori DWG 2018.
    /// Se pune pe disc, într-un dosar temporar.
    /// </summary>
    private static string CopieDesen(Document doc, string fmt)
    {
        var iesire = Path.Combine(Path.GetTempPath(), "BriveTro", "planse", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(iesire);
        // The base name comes from the document path, with invalid characters replaced. An empty
        // result becomes "desen".
        var baza = Path.GetFileNameWithoutExtension(doc.Name ?? "");
        foreach (var c in Path.GetInvalidFileNameChars()) baza = baza.Replace(c, '_');
        if (baza.Trim().Length == 0) baza = "desen";
        var dxf = Path.Combine(iesire, baza + ".dxf");
        doc.Database.DxfOut(dxf, 16, DwgVersion.AC1032);
        var iesit = dxf;
        // DWG is produced by reading the DXF into a separate database with no document and saving
        // that database.
        if (fmt == "dwg")
        {
            iesit = Path.Combine(iesire, baza + ".dwg");
            using (var db = new Database(false, true))
            {
                db.DxfIn(dxf, null);
                db.SaveAs(iesit, DwgVersion.AC1032);
            }
            // The intermediate DXF is removed, and a failed delete does not stop the export.
            try { File.Delete(dxf); } catch { }
        }
        var fi = new FileInfo(iesit);
        var sw = new JsonScriitor().Obiect().Cheie("fisiere").Lista();
        // Exactly one of these is written: the file entry or the error.
        if (fi.Exists && fi.Length > 0) sw.Obiect().Text("nume", baza + "." + fmt).Text("cale", iesit).GataObiect();
        sw.GataLista().Cheie("erori").Lista();
        if (!fi.Exists || fi.Length <= 0) sw.Text(fmt.ToUpperInvariant() + "-ul n-a iesit");
        Jurnal.Scrie("ia_planse " + fmt + ": " + (fi.Exists ? fi.Length + " octeti" : "nimic"));
        return sw.GataLista().GataObiect().ToString();
    }

    private sealed class Info
    {
        internal string Nume;
        internal ObjectId Id;
        internal int Ordine;
        internal bool Model;
    }
}
