/*
 * Builds a 2D architectural sketch in the open drawing from operation parameters: hatched walls,
 * door and window openings, room labels with their area, stairs, slab openings and text.
 * DescrieSchita checks an operation and writes its description and warnings but creates no
 * entities. It also gathers the wall segments of the current operations in _peretiNoi, so a door
 * or window can land in a wall that is not drawn yet. AplicaSchita creates the entities and
 * records their handles in o.Handles. Each drawn wall segment is stored as an Xrecord in a
 * named-objects dictionary, keyed by its outline handle; SegmenteSalvate reads these back and
 * StergeSeg removes them. Points are in drawing units, and f from PeMetru is the number of units
 * per metre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace BriveTro.AutoCad;

/// <summary>
/// Schița: pereți, uși, ferestre, încăperi, scări, goluri în placă și text, peste desenul deschis.
///
/// Peretele e un SEGMENT cu ax, lățime, două fețe și aliniere (`ax`, `interior`, `exterior`,
/// `stanga`, `dreapta`), hașurat. Fiecare segment are un Xrecord în dicționarul DALTELOR_PERETI_2D,
/// ca ușa și fereastra să știe în ce perete se pun.
/// </summary>
internal static partial class Modificari
{
    // ---------------- DESENARE ----------------

    /// <summary>
    /// Peretele desenat ca perete: un segment cu ax, lățime, față 1 și față 2 (stânga pe
    /// mers), `alinierea`. `interior` și `exterior` cer un contur închis; pe un contur deschis
    /// peretele se pune pe ax, cu o atenționare.
    /// Fără `aliniere`: „interior" pe un contur închis, „ax" în rest (grosimea se jumătățește).
    /// </summary>
    private static List<Seg> SegmentePereti(Dictionary<string, object> p, double f, out string atentie)
    {
        // Stays null unless an `interior` or `exterior` alignment falls back to the axis on an
        // open outline.
        atentie = null;
        var vf = PuncteM(p, "puncte", f, 2);
        // Without an explicit `inchis`, three or more points count as a closed outline and two as
        // an open one.
        bool inchis = JsonCititor.Bool(p, "inchis") ?? vf.Count >= 3;
        if (inchis && vf.Count < 3) throw new ArgumentException("un contur închis are cel puțin 3 puncte");
        // The default is 0.25 m, scaled by f; zero or negative thickness is rejected.
        double grosime = M(p, "grosime", 0.25, f); if (grosime <= 0) throw new ArgumentException("`grosime` > 0");
        string aliniere = T(p, "aliniere").Trim().ToLowerInvariant();
        if (aliniere.Length == 0) aliniere = inchis ? "interior" : "ax";

        // Only a closed outline with negative signed area gets -1. This flips the interior and
        // exterior offsets, so they stay on the same side of the enclosed area when the points run
        // the other way.
        double sens = inchis && ArieSemnata(vf) < 0 ? -1 : 1;
        // Signed offsets of face 1 and face 2 from the given line, passed to Decaleaza.
        double dA, dB;
        switch (aliniere)
        {
            // Centred on the axis: a 0.25 thickness gives faces at +0.125 and -0.125.
            case "ax": dA = grosime / 2; dB = -grosime / 2; break;
            case "interior":
                if (!inchis) { atentie = "„interior” cere un contur închis: am pus peretele pe ax."; dA = grosime / 2; dB = -grosime / 2; }
                else { dA = 0; dB = sens * grosime; }
                break;
            case "exterior":
                if (!inchis) { atentie = "„exterior” cere un contur închis: am pus peretele pe ax."; dA = grosime / 2; dB = -grosime / 2; }
                else { dA = 0; dB = -sens * grosime; }
                break;
            // Left and right ignore the outline's orientation and use fixed signs.
            case "stanga": dA = 0; dB = grosime; break;
            case "dreapta": dA = 0; dB = -grosime; break;
            default: throw new ArgumentException("`aliniere`: interior, exterior, ax, stanga sau dreapta");
        }

        // Both faces are computed once for the whole outline, and each segment takes its corners
        // from these arrays by vertex index.
        var fataA = Decaleaza(vf, dA, inchis);
        var fataB = Decaleaza(vf, dB, inchis);
        var segmente = new List<Seg>();
        // A closed outline adds the closing segment from the last vertex back to the first,
        // through the modulo below.
        int nrSeg = inchis ? vf.Count : vf.Count - 1;
        for (int i = 0; i < nrSeg; i++)
        {
            int j = (i + 1) % vf.Count;
            // Zero-length segments are skipped. The offset arrays stay indexed by vertex, so fataA[i]
            // still matches vf[i].
            if (vf[i].GetDistanceTo(vf[j]) < 1e-9) continue;     // două puncte la loc
            // Pl and Ha stay empty here; DeseneazaSeg fills them in when it draws the segment.
            segmente.Add(new Seg { S = vf[i], E = vf[j], DA = dA, DB = dB, A0 = fataA[i], A1 = fataA[j], B0 = fataB[i], B1 = fataB[j] });
        }
        return segmente;
    }

    /// <summary>
    /// Looks up the wall dictionary in the named objects dictionary. In read mode it returns null
    /// when the dictionary is absent, so readers must check for null. In write mode it creates the
    /// dictionary, upgrading the named objects dictionary to write.
    /// </summary>
    private static DBDictionary DictionarPereti(Database db, Transaction tr, bool scrie)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (nod.Contains(DictPereti)) return (DBDictionary)tr.GetObject(nod.GetAt(DictPereti), scrie ? OpenMode.ForWrite : OpenMode.ForRead);
        if (!scrie) return null;
        nod.UpgradeOpen();
        var d = new DBDictionary();
        nod.SetAt(DictPereti, d);
        tr.AddNewlyCreatedDBObject(d, true);
        return d;
    }

    /// <summary>
    /// Rebuilds the stored segments in the same layout SalveazaSeg writes: 14 reals (axis ends,
    /// offsets, four corners), then the outline and hatch handles. Records with fewer than 16
    /// values are skipped.
    /// </summary>
    private static List<Seg> SegmenteSalvate(Database db, Transaction tr)
    {
        var l = new List<Seg>();
        var d = DictionarPereti(db, tr, false);
        if (d == null) return l;
        foreach (DBDictionaryEntry e in d)
        {
            var xr = (Xrecord)tr.GetObject(e.Value, OpenMode.ForRead);
            var v = xr.Data?.AsArray();
            if (v == null || v.Length < 16) continue;
            double D(int i) => Convert.ToDouble(v[i].Value, System.Globalization.CultureInfo.InvariantCulture);
            l.Add(new Seg
            {
                S = new Point2d(D(0), D(1)), E = new Point2d(D(2), D(3)), DA = D(4), DB = D(5),
                A0 = new Point2d(D(6), D(7)), A1 = new Point2d(D(8), D(9)), B0 = new Point2d(D(10), D(11)), B1 = new Point2d(D(12), D(13)),
                Pl = Convert.ToString(v[14].Value), Ha = Convert.ToString(v[15].Value)
            });
        }
        return l;
    }

    /// <summary>
    /// The key is the outline handle s.Pl, so it must already be set. DeseneazaSeg sets it before
    /// calling here.
    /// </summary>
    private static void SalveazaSeg(Database db, Transaction tr, Seg s)
    {
        var d = DictionarPereti(db, tr, true);
        var xr = new Xrecord();
        xr.Data = new ResultBuffer(new TypedValue((int)DxfCode.Real, s.S.X), new TypedValue((int)DxfCode.Real, s.S.Y),
            new TypedValue((int)DxfCode.Real, s.E.X), new TypedValue((int)DxfCode.Real, s.E.Y), new TypedValue((int)DxfCode.Real, s.DA), new TypedValue((int)DxfCode.Real, s.DB),
            new TypedValue((int)DxfCode.Real, s.A0.X), new TypedValue((int)DxfCode.Real, s.A0.Y), new TypedValue((int)DxfCode.Real, s.A1.X), new TypedValue((int)DxfCode.Real, s.A1.Y),
            new TypedValue((int)DxfCode.Real, s.B0.X), new TypedValue((int)DxfCode.Real, s.B0.Y), new TypedValue((int)DxfCode.Real, s.B1.X), new TypedValue((int)DxfCode.Real, s.B1.Y),
            new TypedValue((int)DxfCode.Text, s.Pl), new TypedValue((int)DxfCode.Text, s.Ha));
        d.SetAt(s.Pl, xr);
        tr.AddNewlyCreatedDBObject(xr, true);
    }

    /// <summary>Peretele sub punctul dat (între fețele lui, cu toleranța `tol`), cel mai apropiat de ax.</summary>
    private static (Seg s, double pozLung)? SegSub(IEnumerable<Seg> segs, Point2d q, double tol)
    {
        (Seg, double)? celMaiAproape = null;
        double distMin = double.MaxValue;
        foreach (var s in segs)
        {
            // Splits q's offset from the start point into a distance along the wall (U) and across
            // it (N). Only points within the length and between the two faces, each widened by
            // tol, count as hits. Example: with DA=0, DB=0.25 and tol=0.05, lat may range from
            // -0.05 to 0.30, and the distance is measured from the mid-line at 0.125. The closest
            // hit returns its position along the wall.
            var rel = q - s.S;
            double lung = rel.DotProduct(s.U), lat = rel.DotProduct(s.N);
            if (lung < -tol || lung > s.L + tol) continue;
            double a = Math.Min(s.DA, s.DB) - tol, b = Math.Max(s.DA, s.DB) + tol;
            if (lat < a || lat > b) continue;
            double dist = Math.Abs(lat - (s.DA + s.DB) / 2);
            if (dist < distMin) { distMin = dist; celMaiAproape = (s, lung); }
        }
        return celMaiAproape;
    }

    // ---------------- DESCRIERE ----------------

    private static void DescrieSchita(Database db, Transaction tr, Op o)
    {
        var p = o.P;
        // f converts metres to drawing units, and messages divide by f to show metres.
        double f = PeMetru(db, out var atentieUnitati);
        // Walls pile up across calls, so a door described later in the same run can find a wall
        // that is only described so far.
        _peretiNoi ??= new List<Seg>();
        switch (o.Tip)
        {
            case "pereti":
                var segs = SegmentePereti(p, f, out var aten);
                _peretiNoi.AddRange(segs);
                // The thickness in the text is the raw value in metres, not the scaled one.
                o.Descriere = segs.Count + " pereți de " + Nr(D(p, "grosime") ?? 0.25) + " m (" + (T(p, "aliniere").Length > 0 ? T(p, "aliniere") : "implicit") + "), pe A-PERETI, cu hașură";
                o.Atentie = Lipeste(atentieUnitati, aten);
                break;
            case "usa":
            case "fereastra":
                var p0 = PuncteM(p, "punct", f, 1)[0];
                double latime = M(p, "latime", o.Tip == "usa" ? 0.90 : 1.20, f);
                // Stored walls plus the ones described but not yet drawn.
                var pereti = SegmenteSalvate(db, tr).Concat(_peretiNoi);
                // Tolerance of 5 cm, in drawing units.
                var gasit = SegSub(pereti, p0, 0.05 * f);
                if (gasit == null) throw new ArgumentException("niciun perete desenat de Daltelor sub punctul (" + Nr(p0.X / f) + "; " + Nr(p0.Y / f) + ") m");
                var (s, lung) = gasit.Value;
                // lung is the opening's centre along the wall. Example: a 0.9 m door at lung 0.3
                // on a 3 m segment gives 0.3 - 0.45 < 0 and is rejected. The 1e-6 slack lets an
                // opening that exactly fills the segment pass.
                if (lung - latime / 2 < -1e-6 || lung + latime / 2 > s.L + 1e-6)
                    throw new ArgumentException((o.Tip == "usa" ? "ușa" : "fereastra") + " de " + Nr(latime / f) + " m nu încape în segmentul de perete de " + Nr(s.L / f) + " m");
                o.Descriere = (o.Tip == "usa" ? "Ușă" : "Fereastră") + " de " + Nr(latime / f) + " m în peretele de la (" + Nr(p0.X / f) + "; " + Nr(p0.Y / f) + ") m: golul tăiat și simbolul, pe " + (o.Tip == "usa" ? "A-USI" : "A-FERESTRE");
                o.Atentie = atentieUnitati;
                break;
            case "incapere":
                var p1 = PuncteM(p, "punct", f, 1)[0];
                string nume = T(p, "nume").Trim();
                if (nume.Length == 0) throw new ArgumentException("dă `nume`");
                o.Descriere = "Încăperea „" + nume + "”" + (T(p, "numar").Length > 0 ? " (" + T(p, "numar") + ")" : "") + " la (" + Nr(p1.X / f) + "; " + Nr(p1.Y / f) + ") m: numele și aria, pe A-INCAPERI";
                o.Atentie = atentieUnitati;
                break;
            case "scara_forma":
                var pv = PuncteM(p, "puncte", f, 2);
                // Two points give a straight stair, three an L and four a U.
                if (pv.Count != 2 && pv.Count != 3 && pv.Count != 4) throw new ArgumentException("scara: 2 puncte (dreaptă), 3 (în L) sau 4 (în U)");
                o.Descriere = "Scară " + (pv.Count == 2 ? "dreaptă" : pv.Count == 3 ? "în L" : "în U") + ", lățimea " + Nr(D(p, "latime") ?? 1) + " m, cu treptele și săgeata de urcare, pe A-SCARI";
                o.Atentie = atentieUnitati;
                break;
            case "gol_placa":
                var vf = PuncteM(p, "puncte", f, 3);
                o.Descriere = "Golul din placă (" + vf.Count + " vârfuri): contur punctat cu diagonala, pe A-GOLURI";
                o.Atentie = atentieUnitati;
                break;
            case "text_schita":
                if (T(p, "text").Length == 0) throw new ArgumentException("lipseste `text`");
                var pt = PuncteM(p, "punct", f, 1)[0];
                o.Descriere = "Textul „" + Scurt(T(p, "text")) + "” la (" + Nr(pt.X / f) + "; " + Nr(pt.Y / f) + ") m";
                o.Atentie = atentieUnitati;
                break;
            default:
                // Other operation types are left for other handlers.
                break;
        }
    }

    /// <summary>Lipește textele nevide, cu un spațiu între ele; null dacă nu rămâne nimic.</summary>
    private static string Lipeste(params string[] t)
    {
        var s = string.Join(" ", t.Where(x => !string.IsNullOrEmpty(x))).Trim();
        return s.Length == 0 ? null : s;
    }

    // ---------------- APLICARE ----------------

    private static void AplicaSchita(Database db, Transaction tr, Op o)
    {
        var p = o.P;
        // Walls are recomputed from the parameters here; _peretiNoi is not used.
        double f = PeMetru(db, out _);
        // Layers are created first because Pune only assigns a layer that already exists.
        AsiguraStraturi(db, tr);
        switch (o.Tip)
        {
            case "pereti":
                foreach (var s in SegmentePereti(p, f, out _)) o.Handles.AddRange(DeseneazaSeg(db, tr, s, f));
                break;
            case "usa": case "fereastra": Gol(db, tr, o, f); break;
            case "incapere":
                var p1 = PuncteM(p, "punct", f, 1)[0];
                double? arie = null;
                // Given points give the area directly; dividing by f² turns it into square metres.
                if (p.ContainsKey("puncte")) arie = Math.Abs(ArieSemnata(PuncteM(p, "puncte", f, 3))) / (f * f);
                else
                {
                    try
                    {
                        var cb = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor
                            .TraceBoundary(new Point3d(p1.X, p1.Y, 0), false);
                        var c = cb.OfType<Curve>().Where(x => x.Closed).OrderBy(x => x.Area).FirstOrDefault();
                        if (c != null) arie = c.Area / (f * f);
                        // The traced curves are not added to the database, so they are disposed
                        // here.
                        foreach (DBObject x in cb) x.Dispose();
                    }
                    catch { }
                    if (arie == null) o.Atentie = "N-am găsit conturul închis din jurul punctului: aria n-am scris-o.";
                }
                // Text height of 0.25 m. The name sits 0.8 h above the point, and the area, at
                // three-quarter height, sits 0.8 h below it.
                double h = 0.25 * f;
                o.Handles.Add(PuneText(db, tr, T(p, "nume").Trim() + (T(p, "numar").Length > 0 ? " (" + T(p, "numar") + ")" : ""), new Point3d(p1.X, p1.Y + h * 0.8, 0), h, "A-INCAPERI"));
                // Romanian formatting uses a decimal comma: 12.5 becomes "12,50".
                if (arie != null) o.Handles.Add(PuneText(db, tr, "S = " + arie.Value.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("ro-RO")) + " m²", new Point3d(p1.X, p1.Y - h * 0.8, 0), h * 0.75, "A-INCAPERI"));
                break;
            case "scara_forma": Scara2D(db, tr, o, f); break;
            case "gol_placa":
                var vf = PuncteM(p, "puncte", f, 3);
                var pl = new Polyline();
                for (int i = 0; i < vf.Count; i++) pl.AddVertexAt(i, vf[i], 0, 0, 0);
                pl.Closed = true;
                var tl = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                // Loads HIDDEN from the metric or imperial linetype file; a load failure is
                // ignored.
                if (!tl.Has("HIDDEN")) { try { db.LoadLineTypeFile("HIDDEN", db.Measurement == MeasurementValue.Metric ? "acadiso.lin" : "acad.lin"); } catch { } }
                o.Handles.Add(Pune(db, tr, pl, "A-GOLURI"));
                // The linetype is applied only if it is now available. Its scale is f/100, so
                // f=1000 gives 10.
                if (tl.Has("HIDDEN")) { pl.Linetype = "HIDDEN"; pl.LinetypeScale = f / 100.0; }
                // The diagonal runs from the first vertex to the middle one; with four vertices
                // that is index 2, the opposite corner.
                o.Handles.Add(Pune(db, tr, new Line(new Point3d(vf[0].X, vf[0].Y, 0), new Point3d(vf[vf.Count / 2].X, vf[vf.Count / 2].Y, 0)), "A-GOLURI"));
                break;
            case "text_schita":
                var pt = PuncteM(p, "punct", f, 1)[0];
                // The height defaults to 0.5 m and the layer to A-TEXT.
                o.Handles.Add(PuneText(db, tr, T(p, "text"), new Point3d(pt.X, pt.Y, 0), M(p, "inaltime", 0.5, f), T(p, "strat").Length > 0 ? T(p, "strat") : "A-TEXT"));
                break;
        }
    }

    /// <summary>Creează straturile schiței care lipsesc, fiecare cu culoarea lui.</summary>
    private static void AsiguraStraturi(Database db, Transaction tr)
    {
        // The table is upgraded to write only when the first missing layer is found.
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        foreach (var kv in StraturiSchita)
        {
            if (lt.Has(kv.Key)) continue;
            if (!lt.IsWriteEnabled) lt.UpgradeOpen();
            var r = new LayerTableRecord { Name = kv.Key, Color = Color.FromColorIndex(ColorMethod.ByAci, kv.Value) };
            lt.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }
    }

    /// <summary>
    /// Sets defaults, then a layer only if it exists. Appends to _spatiu when it is a live object
    /// of this database, otherwise to the current space. Returns the handle as text, which
    /// StergeSeg parses as hex.
    /// </summary>
    private static string Pune(Database db, Transaction tr, Entity e, string strat)
    {
        e.SetDatabaseDefaults(db);
        var ltr = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (ltr.Has(strat)) e.Layer = strat;
        var sp = (!_spatiu.IsNull && !_spatiu.IsErased && _spatiu.Database == db) ? _spatiu : db.CurrentSpaceId;
        ((BlockTableRecord)tr.GetObject(sp, OpenMode.ForWrite)).AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        return e.Handle.ToString();
    }

    /// <summary>Text de schiță, centrat pe el însuși (orizontal și vertical).</summary>
    private static string PuneText(Database db, Transaction tr, string text, Point3d c, double h, string strat)
    {
        var t = new DBText { TextString = text, Height = h, HorizontalMode = TextHorizontalMode.TextCenter, VerticalMode = TextVerticalMode.TextVerticalMid };
        t.SetDatabaseDefaults(db);
        // The height is set again because SetDatabaseDefaults can override it. Both points are set
        // because centred text is placed by its alignment point.
        t.Height = h; t.AlignmentPoint = c; t.Position = c;
        string handle = Pune(db, tr, t, strat);
        // Alignment is adjusted only after the text is in the database.
        t.AdjustAlignment(db);
        return handle;
    }

    /// <summary>Un segment = un contur închis din patru vârfuri (față 1 / față 2, la cele două capete), cu hașură ANSI31; Xrecord-ul în dicționar. Întoarce handle-urile (conturul, hașura).</summary>
    private static IEnumerable<string> DeseneazaSeg(Database db, Transaction tr, Seg s, double f)
    {
        var pl = new Polyline();
        pl.AddVertexAt(0, s.A0, 0, 0, 0); pl.AddVertexAt(1, s.A1, 0, 0, 0); pl.AddVertexAt(2, s.B1, 0, 0, 0); pl.AddVertexAt(3, s.B0, 0, 0, 0);
        pl.Closed = true;
        // The outline is appended first so it has an ObjectId for the hatch loop.
        s.Pl = Pune(db, tr, pl, "A-PERETI");
        var ha = new Hatch();
        // The hatch goes into the database before it gets its pattern and loop, which the
        // associative loop needs.
        s.Ha = Pune(db, tr, ha, "A-PERETI");
        ha.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
        // The scale is 3% of f, with a tiny floor so it never reaches zero.
        ha.PatternScale = Math.Max(1e-6, f * 0.030);
        ha.Associative = true;
        ha.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { pl.ObjectId });
        ha.EvaluateHatch(true);
        // Saved last, once both handles are known; the outline handle becomes the dictionary key.
        SalveazaSeg(db, tr, s);
        return new[] { s.Pl, s.Ha };
    }

    /// <summary>Peretele anulat: hașura și conturul șterse, iar segmentul și din dicționar.</summary>
    private static void StergeSeg(Database db, Transaction tr, Seg s)
    {
        // The hatch is erased before its outline. Handles that are missing, already erased or
        // unparseable are skipped silently.
        foreach (var h in new[] { s.Ha, s.Pl })
        {
            try
            {
                if (db.TryGetObjectId(new Handle(Convert.ToInt64(h, 16)), out var id) && !id.IsErased)
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
            }
            catch { }
        }
        var d = DictionarPereti(db, tr, true);
        // The dictionary entry is found by the outline handle, the same key SalveazaSeg used.
        if (d.Contains(s.Pl)) tr.GetObject(d.GetAt(s.Pl), OpenMode.ForWrite).Erase();
    }
}
