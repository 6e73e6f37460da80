/*
 * Applies sheet operations to an AutoCAD drawing: it builds the title-block definition, creates a
 * paper-space layout carrying a filled title block, places a scaled viewport of a model-space
 * window on a sheet, and fills title-block attributes on an existing sheet. AplicaPlansa
 * dispatches on the operation's Tip and reports results through the Op: handles of created or
 * touched objects go into o.Handles and user-facing warnings into o.Atentie. A viewport that
 * throws when switched on is flagged in o.P, and AprindeDesene switches it on afterwards in its
 * own per-sheet transactions. Hirtie configures the layout's plot settings, DimensiuneFoaie reads
 * the resulting sheet size, and DefinitieCartus builds each title-block definition once and then
 * reuses it. The remaining helpers support sketches: scaled point parsing, a units-per-metre
 * factor, line intersection, polygon offset and signed area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcRtEx = Autodesk.AutoCAD.Runtime.Exception;

namespace BriveTro.AutoCad
{
    internal static partial class Modificari
    {
        /// <summary>
        /// Parameters come from o.P, and a Tip matching no case leaves the drawing and the Op
        /// untouched; handles are stored as the hexadecimal strings returned by Handle.ToString().
        /// </summary>
        private static void AplicaPlansa(Database db, Transaction tr, Op o)
        {
            var p = o.P;
            switch (o.Tip)
            {
                case "cartus":
                {
                    // doar definiția de bloc a cartușului, fără planșă
                    var def = DefinitieCartus(db, tr, Format(p), Vertical(p));
                    // Nothing is placed on a sheet, so no handle is reported; an already existing
                    // definition is returned as is and only its name is logged.
                    o.Handles.Clear();
                    Jurnal.Scrie("cartus: " + ((BlockTableRecord)tr.GetObject(def, OpenMode.ForRead)).Name);
                    break;
                }
                case "plansa":
                {
                    // planșă nouă pe hârtia fixată (format + orientare) + cartușul pe ea, cu câmpurile completate
                    string format = Format(p);
                    bool vertical = Vertical(p);
                    var def = DefinitieCartus(db, tr, format, vertical);
                    string nume = T(p, "nume").Trim();
                    ObjectId lyId = LayoutManager.Current.CreateLayout(nume);
                    var ly = (Layout)tr.GetObject(lyId, OpenMode.ForWrite);
                    // A failed Initialize is only logged, and plot setup still proceeds on the new
                    // layout.
                    try { ly.Initialize(); } catch (Exception x) { Jurnal.Scrie("plansa: Initialize: " + x.Message); }
                    // Hirtie returns null when the paper was set fully, otherwise the warning that
                    // ends up in o.Atentie.
                    o.Atentie = Hirtie(ly, format, vertical);
                    var vals = Valori(p);
                    // Title priority is the explicit "titlu" parameter, then a "titlu" from
                    // Valori, then the layout name; with neither present and nume "P01", the title
                    // becomes "P01".
                    vals["titlu"] = T(p, "titlu").Length > 0 ? T(p, "titlu") : (vals.TryGetValue("titlu", out string t0) ? t0 : nume);
                    if (T(p, "numar").Length > 0) vals["nr_plansa"] = T(p, "numar");
                    // The date is filled only when Valori did not supply one, using the current
                    // day formatted as dd.MM.yyyy with the invariant culture.
                    if (!vals.ContainsKey("data")) vals["data"] = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                    var spatiu = (BlockTableRecord)tr.GetObject(ly.BlockTableRecordId, OpenMode.ForWrite);
                    // The block geometry spans (0,0) to the sheet's width and height, so inserting
                    // it at the origin lays the border over the whole sheet.
                    var br = new BlockReference(Point3d.Origin, def);
                    br.SetDatabaseDefaults(db);
                    spatiu.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    // A new BlockReference gets no attribute references on its own, so one is made
                    // for each non-constant definition, placed through the block transform; tags
                    // are lowercased to match the value keys, and unmatched tags keep the empty
                    // default text.
                    foreach (ObjectId aid in (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead))
                        if (tr.GetObject(aid, OpenMode.ForRead) is AttributeDefinition ad && !ad.Constant)
                        {
                            var ar = new AttributeReference();
                            ar.SetAttributeFromBlock(ad, br.BlockTransform);
                            if (vals.TryGetValue(ad.Tag.ToLowerInvariant(), out string vv)) ar.TextString = vv;
                            br.AttributeCollection.AppendAttribute(ar);
                            tr.AddNewlyCreatedDBObject(ar, true);
                        }
                    o.Handles.Add(br.Handle.ToString());
                    break;
                }
                case "desen":
                {
                    // desen din model space pus pe planșă ca Viewport la scară; scara se trece în cartuș dacă e goală
                    var plansa = LayoutDupaNume(db, tr, T(p, "plansa").Trim());
                    // Value throws when "scara" is missing; s converts drawing units to
                    // millimetres, and scara acts as the scale denominator.
                    double scara = D(p, "scara").Value, s = MmPeUnitate(db, out string atentieUnitati);
                    var (a, b) = Fereastra(db, p);
                    // For example, a drawing in metres (s = 1000) at scale 100 gives fac = 10, so
                    // 1 m of model space becomes 10 mm on paper.
                    double fac = s / scara;                                   // desen → unități foaie (mm)
                    double wd = (b.X - a.X) * fac, hd = (b.Y - a.Y) * fac;    // cât se desenează pe hârtie
                    var (latimeFoaie, inaltimeFoaie) = DimensiuneFoaie(tr, plansa); // foaia întreagă, nu zona imprimabilă
                    // These bounds are in sheet millimetres; the lower one keeps the viewport
                    // above the title-block band at the bottom.
                    double xL = 25, xR = latimeFoaie - 15, yJos = 92, ySus = inaltimeFoaie - 15; // zona utilă deasupra cartușului
                    var atentii = new List<string>();
                    if (atentieUnitati != null) atentii.Add(atentieUnitati);
                    Point3d centru;
                    if (p.ContainsKey("pozitie"))
                    {
                        // "pozitie" is parsed through Puncte with at least one point required, and
                        // its first point becomes the viewport centre in sheet millimetres.
                        Point2d pc = Puncte(new Dictionary<string, object> { ["puncte"] = p["pozitie"] }, 1)[0];
                        centru = new Point3d(pc.X, pc.Y, 0);
                    }
                    else
                        centru = new Point3d((xL + xR) / 2, (yJos + ySus) / 2, 0);
                    // A 0.5 mm tolerance avoids warning about rounding; the warning never blocks
                    // creation, and the viewport is still placed at full size.
                    if (wd > xR - xL + 0.5 || hd > ySus - yJos + 0.5)
                    {
                        // nec is the smallest scale denominator at which the window fits; a 60 m
                        // wide window in metres on A3 landscape gives 60·1000/380 ≈ 157.9, so the
                        // first usual scale that is at least as large is suggested.
                        double nec = Math.Max((b.X - a.X) * s / (xR - xL), (b.Y - a.Y) * s / (ySus - yJos));
                        // FirstOrDefault yields 0 when no usual scale is large enough, and the
                        // message then suggests only a larger sheet.
                        int su = ScariUzuale.FirstOrDefault(k => k >= nec);
                        atentii.Add("La " + Scara(scara) + " desenul are " + Nr(wd) + " x " + Nr(hd) + " mm și nu încape"
                            + " deasupra cartușului (" + Nr(xR - xL) + " x " + Nr(ySus - yJos) + " mm)" + (su > 0 ? ": ar încăpea la " + Scara(su) + " sau pe o foaie mai mare" : ": alege o foaie mai mare") + ".");
                    }
                    // The frame is sized to the scaled window, so it shows exactly that window
                    // with no extra margin.
                    var vp = new Viewport { CenterPoint = centru, Width = wd, Height = hd };
                    vp.SetDatabaseDefaults(db);
                    ((BlockTableRecord)tr.GetObject(plansa.BlockTableRecordId, OpenMode.ForWrite)).AppendEntity(vp);
                    tr.AddNewlyCreatedDBObject(vp, true);
                    // The view is a plan view down the Z axis, centred on the window; ViewHeight
                    // is in drawing units, and CustomScale applies the same fac used for the frame
                    // size.
                    vp.ViewDirection = Vector3d.ZAxis;
                    vp.ViewTarget = Point3d.Origin;
                    vp.ViewCenter = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                    vp.ViewHeight = b.Y - a.Y;
                    vp.CustomScale = fac;
                    // If switching on throws, the "_aprinde" flag makes AprindeDesene retry once
                    // the operations are done.
                    try { vp.On = true; } catch (Exception) { o.P["_aprinde"] = true; } // se aprinde la final, în AprindeDesene
                    // Locking keeps zooming inside the viewport from changing its scale.
                    vp.Locked = true;
                    var cartusP = CartusPePlansa(db, tr, plansa, OpenMode.ForRead);
                    if (cartusP is not null)
                    {
                        // Only a SCARA attribute that is blank is filled, so a scale already
                        // written there by hand is kept.
                        foreach (ObjectId id in cartusP.AttributeCollection)
                            if (tr.GetObject(id, OpenMode.ForRead, false) is AttributeReference ar0
                                && ar0.Tag.Equals("SCARA", StringComparison.OrdinalIgnoreCase) && ar0.TextString.Trim().Length == 0)
                            {
                                ar0.UpgradeOpen(); ar0.TextString = Scara(scara);
                            }
                    }
                    o.Handles.Add(vp.Handle.ToString());
                    // The joined warnings overwrite o.Atentie, which this case has not set
                    // earlier.
                    if (atentii.Count > 0) o.Atentie = string.Join(" ", atentii);
                    break;
                }
                case "cartus_completeaza":
                {
                    var plansa = LayoutDupaNume(db, tr, T(p, "plansa").Trim());
                    // Filling needs the DALTELOR title block on the sheet; without one the
                    // operation fails.
                    var cartus = CartusPePlansa(db, tr, plansa, OpenMode.ForRead) ?? throw new InvalidOperationException("planșa n-are cartuș DALTELOR");
                    var vals = Valori(p);
                    // Tags without a matching key keep their text, and keys without a matching tag
                    // are ignored.
                    foreach (ObjectId id in cartus.AttributeCollection)
                        if (tr.GetObject(id, OpenMode.ForRead, false) is AttributeReference ar && vals.TryGetValue(ar.Tag.ToLowerInvariant(), out string v))
                        {
                            ar.UpgradeOpen(); ar.TextString = v;
                        }
                    o.Handles.Add(cartus.Handle.ToString());
                    break;
                }
            }
        }

        private static void AprindeDesene(Database db, List<Op> ops)
        {
            // viewport-urile care n-au putut fi aprinse la creare se aprind la final, cu planșa lor curentă
            var noi = ops.Where(o => o.Tip == "desen" && o.P.ContainsKey("_aprinde") && o.Handles.Count > 0).ToList();
            if (noi.Count == 0) return;
            var lm = LayoutManager.Current;
            // The active layout is remembered and restored in finally, whether or not the retry
            // succeeds; a failed restore is swallowed.
            string curent = lm.CurrentLayout;
            try
            {
                // Grouping by sheet name, ignoring case, means each layout is made current once
                // before its viewports are switched on.
                foreach (var grup in noi.GroupBy(o => T(o.P, "plansa").Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    lm.CurrentLayout = grup.Key;
                    using var tr = db.TransactionManager.StartTransaction();
                    foreach (var op in grup)
                        if (db.TryGetObjectId(new Handle(Convert.ToInt64(op.Handles[0], 16)), out ObjectId id) && tr.GetObject(id, OpenMode.ForWrite) is Viewport vp)
                            vp.On = true;
                    tr.Commit();
                }
            }
            catch (Exception x)
            {
                // Any exception stops the remaining groups and appends the same hint to every
                // flagged operation, including those already switched on.
                foreach (var op in noi) op.Atentie = (op.Atentie + " Viewport-ul n-a putut fi aprins (" + x.Message + "): deschide planșa și dă MVIEW > On.").Trim();
            }
            finally
            {
                try { lm.CurrentLayout = curent; } catch { }
            }
        }

        /// <summary>
        /// When the plot rotation is 90 or 270 degrees, width and height are swapped; a 297 × 420
        /// paper rotated 90 degrees yields 420 × 297, and a non-positive size falls back to 420 ×
        /// 297.
        /// </summary>
        private static (double L, double H) DimensiuneFoaie(Transaction tr, Layout l)
        {
            // dimensiunile foii întregi, întoarse după rotația de tipărire; implicit A3
            var sz = l.PlotPaperSize;
            double wd = sz.X, hi = sz.Y;
            if (l.PlotRotation == PlotRotation.Degrees090 || l.PlotRotation == PlotRotation.Degrees270)
                (wd, hi) = (hi, wd);
            return wd > 0 && hi > 0 ? (wd, hi) : (420, 297);
        }

        /// <summary>
        /// Returns null after a full success on a full-bleed sheet, otherwise a warning; any
        /// unexpected exception, including an unknown format in Formate, becomes a warning as well.
        /// </summary>
        private static string Hirtie(Layout l, string format, bool vertical)
        {
            // hârtia planșei pe „DWG To PDF”: foaie ISO full bleed (fără margini de imprimare),
            // milimetri, scara 1:1 și orientarea cerută
            var psv = PlotSettingsValidator.Current;
            try
            {
                // întâi o foaie full bleed / borderless de formatul cerut din lista imprimantei, apoi numele ISO full bleed în ambele orientări
                string? hirtie = null;
                try
                {
                    psv.SetPlotConfigurationName(l, "DWG To PDF.pc3", null);
                    psv.RefreshLists(l);
                    var media = psv.GetCanonicalMediaNameList(l).Cast<string>().ToList();
                    // A name containing "full_bleed_{format}_" is preferred, then a "borderless"
                    // name containing "_{format}_"; if listing the media fails, the fixed ISO
                    // names are still tried.
                    hirtie = media.FirstOrDefault(m => m.IndexOf("full_bleed_" + format + "_", StringComparison.OrdinalIgnoreCase) >= 0)
                        ?? media.FirstOrDefault(m => m.IndexOf("borderless", StringComparison.OrdinalIgnoreCase) >= 0 && m.IndexOf("_" + format + "_", StringComparison.OrdinalIgnoreCase) >= 0);
                }
                catch (AcRtEx) { }
                var (iL, iH) = Formate[format];
                // Candidates are the name found in the device list, then the ISO full-bleed name
                // in both orientations, with dimensions printed to two decimals.
                var hirtii = (hirtie != null ? new[] { hirtie } : new string[0])
                    .Concat(new[]
                    {
                        string.Format(CultureInfo.InvariantCulture, "ISO_full_bleed_{0}_({1:0.00}_x_{2:0.00}_MM)", format, iL, iH),
                        string.Format(CultureInfo.InvariantCulture, "ISO_full_bleed_{0}_({1:0.00}_x_{2:0.00}_MM)", format, iH, iL)
                    }).ToList();
                // Reset so that hirtie ends up holding only a name the validator accepted.
                hirtie = null;
                foreach (var nume in hirtii)
                {
                    // The first name the validator accepts wins; a rejected name throws and the
                    // next one is tried.
                    try { psv.SetPlotConfigurationName(l, "DWG To PDF.pc3", nume); hirtie = nume; break; }
                    catch (AcRtEx) { }
                }
                if (hirtie == null)
                    return "Imprimanta „DWG To PDF” n-are hârtia " + format + " (sau nu e instalată): planșa a rămas pe hârtia implicită; alege-o în Page Setup.";
                var picate = new List<string>();
                // Incearca records the label of a step that throws, so the following steps still
                // run and all failures are reported together.
                void Incearca(string ce, Action pas)
                {
                    try { pas(); }
                    catch (AcRtEx) { picate.Add(ce); }
                }
                Incearca("unitățile hârtiei", () => psv.SetPlotPaperUnits(l, PlotPaperUnit.Millimeters));
                Incearca("felul tipăririi", () => psv.SetPlotType(l, PlotType.Layout));
                Incearca("scara 1:1", () => psv.SetUseStandardScale(l, true));
                // The size is read after the media is set, so it reflects the chosen sheet's
                // native orientation.
                var sz = l.PlotPaperSize;
                bool hartieVerticala = sz.Y > sz.X;
                // The rotation is 0 when the media's orientation already matches the requested
                // one, otherwise 90 degrees; for example, landscape media with vertical requested
                // gets 90.
                Incearca("orientarea", () => psv.SetPlotRotation(l, hartieVerticala
                    ? (vertical ? PlotRotation.Degrees000 : PlotRotation.Degrees090)
                    : (vertical ? PlotRotation.Degrees090 : PlotRotation.Degrees000)));
                Jurnal.Scrie("plansa: hirtia " + hirtie + (picate.Count > 0 ? ", picate: " + string.Join("; ", picate) : ""));
                string note = picate.Count > 0 ? "Hârtia " + format + " e pusă, dar n-au mers: " + string.Join("; ", picate) + "; verifică în Page Setup." : null;
                // With note null, null + " Hârtia…" still concatenates, and Trim drops the
                // resulting leading space.
                return hirtie.IndexOf("full_bleed", StringComparison.OrdinalIgnoreCase) >= 0
                    ? note
                    : (note + " Hârtia „" + hirtie + "” are margini de imprimare: chenarul poate ieși tăiat la margine.").Trim();
            }
            catch (Exception x)
            {
                return "N-am putut pune hârtia " + format + " pe „DWG To PDF” (" + x.Message + "); alege-o în Page Setup.";
            }
        }

        /// <summary>Cartușul DALTELOR ca definiție de bloc (scris o dată în desen; planșele referă blocul).</summary>
        private static ObjectId DefinitieCartus(Database db, Transaction tr, string format, bool vertical)
        {
            // The name depends on format and orientation, so each combination gets its own block
            // definition, reused by every sheet of that kind.
            string nume = NumeCartus(format, vertical);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(nume)) return bt[nume];
            var (L, H) = Foaie(format, vertical);
            var def = new BlockTableRecord { Name = nume, Origin = Point3d.Origin, Units = UnitsValue.Millimeters };
            void Adauga(Entity e)
            {
                e.SetDatabaseDefaults(db); e.Layer = "0"; def.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
            }
            Polyline Drept(double x0, double y0, double x1, double y1, double g)
            {
                var pl = new Polyline();
                pl.AddVertexAt(0, new Point2d(x0, y0), 0, g, g); pl.AddVertexAt(1, new Point2d(x1, y0), 0, g, g);
                pl.AddVertexAt(2, new Point2d(x1, y1), 0, g, g); pl.AddVertexAt(3, new Point2d(x0, y1), 0, g, g);
                pl.Closed = true; return pl;
            }
            // The block table is opened for write only when a new definition has to be added.
            bt.UpgradeOpen();
            var id = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            // Labels and attributes use the drawing's current text style.
            var st = db.Textstyle;
            Adauga(Drept(0, 0, L, H, 0));                   // chenarul planșei
            Adauga(Drept(20, 10, L - 10, H - 10, 0.5));     // chenarul interior (margine mai mare la stânga)
            double x1 = L - 10;                           // marginea dreaptă
            double x0 = x1 - CartusL, y0 = 10;            // marginea de jos
            Adauga(Drept(x0, y0, x1, y0 + CartusH, 0.35));
            // Horizontal dividers are drawn at each multiple of RindH below the top edge of the
            // title-block box.
            for (int i = 1; i < 7; i++)                   // rândurile (orizontale)
            {
                double y = y0 + CartusH - i * RindH;
                Adauga(new Line(new Point3d(x0, y, 0), new Point3d(x1, y, 0)));
            }
            // Cells at X = 0 start on the box's left edge, so only the other cells need a vertical
            // divider, one row high.
            foreach (var c in Celule.Where(c => c.X > 0)) // despărțiturile (verticale)
            {
                double y = y0 + CartusH - c.Rand * RindH;
                Adauga(new Line(new Point3d(x0 + c.X, y, 0), new Point3d(x0 + c.X, y - RindH, 0)));
            }
            // Each cell gets a small fixed label near its top-left corner and an attribute near
            // its bottom; the tag is the uppercased Atrib, and the "titlu" attribute is taller.
            foreach (var c in Celule)
            {
                double y = y0 + CartusH - c.Rand * RindH;
                Adauga(new DBText
                {
                    Position = new Point3d(x0 + c.X + 1.2, y - 2.8, 0), Height = 1.8,
                    TextString = c.Eticheta, TextStyleId = st
                });
                Adauga(new AttributeDefinition
                {
                    Position = new Point3d(x0 + c.X + 1.5, y - RindH + 2.2, 0),
                    Height = c.Atrib == "titlu" ? 3.5 : 2.5,
                    Tag = c.Atrib.ToUpperInvariant(), Prompt = c.Eticheta, TextString = "", TextStyleId = st
                });
            }
            return id;
        }

        // ---------------------------------------------- schițe

        private static bool ESchita(string tip) => TipuriSchita.Contains(tip);

        /// <summary>Punctele din `cheie` ca Point2d, înmulțite cu factorul f.</summary>
        private static List<Point2d> PuncteM(Dictionary<string, object> p, string cheie, double f, int minim)
        {
            // Throws when the key is missing, is not a list, or is empty.
            if (!p.TryGetValue(cheie, out object v) || v is not List<object> l || l.Count == 0) throw new ArgumentException("lipseste `" + cheie + "`");
            // A list whose first item is a number is read as a single point and wrapped, so both
            // [x, y] and [[x, y], …] are accepted.
            if (l[0] is double) l = new() { l }; // un singur punct
            return Puncte(new() { ["puncte"] = l }, minim).Select(q => new Point2d(q.X * f, q.Y * f)).ToList();
        }

        /// <summary>
        /// Gives drawing units per metre, such as 1000 for millimetres; units missing from the list
        /// fall back to metres (1) and set a warning.
        /// </summary>
        private static double PeMetru(Database db, out string atentie)
        {
            atentie = null;
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters: return 1000;
                case UnitsValue.Centimeters: return 100;
                case UnitsValue.Decimeters: return 10;
                case UnitsValue.Meters: return 1;
                case UnitsValue.Inches: return 39.37007874015748;
                case UnitsValue.Feet: return 3.2808398950131235;
                default: atentie = "Desenul n-are unitățile spuse (INSUNITS): am desenat în metri."; return 1;
            }
        }

        /// <summary>
        /// The default applies only when the key is missing, and the result is then multiplied by
        /// f.
        /// </summary>
        private static double M(Dictionary<string, object> p, string k, double implicita, double f) => (D(p, k) ?? implicita) * f;

        /// <summary>Intersecția dreptelor p1+t*d1 și p2+u*d2; null dacă sunt (aproape) paralele.</summary>
        private static Point2d? Intersectie(Point2d p1, Vector2d d1, Point2d p2, Vector2d d2)
        {
            // The 2D cross product of the directions; near zero means the lines are parallel and
            // have no single intersection.
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(cross) < 1e-12) return null;
            // By Cramer's rule: with p1 = (0,0), d1 = (1,0), p2 = (2,-1) and d2 = (0,1), cross = 1
            // and t = 2, giving (2,0).
            double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / cross;
            return p1 + d1 * t;
        }

        /// <summary>Decalează fiecare segment al unui poligon perpendicular cu distanța d,
        /// apoi intersectează segmentele decalate consecutive. inchis=true → poligon închis,
        /// false → drum deschis, cu capetele decalate direct. Returnează noile vârfuri.</summary>
        private static List<Point2d> Decaleaza(List<Point2d> pts, double d, bool inchis)
        {
            // The offset goes along the left-hand normal of each segment, so a positive d moves a
            // counter-clockwise polygon inward.
            int n = pts.Count;
            int segN = inchis ? n : n - 1;
            var seg = new List<(Point2d a, Vector2d dir)>();
            for (int i = 0; i < segN; i++)
            {
                var a = pts[i];
                var dir = (pts[(i + 1) % n] - a).GetNormal();
                var normal = new Vector2d(-dir.Y, dir.X);
                seg.Add((a + normal * d, dir));
            }
            var decalate = new List<Point2d>();
            for (int i = 0; i < n; i++)
            {
                // On an open path, the ends are not corners: the first vertex takes the offset
                // start of the first segment, and the last takes the offset end of the last
                // segment, found from that segment's length.
                if (!inchis && i == 0) { decalate.Add(seg[0].a); continue; }
                if (!inchis && i == n - 1)
                {
                    var last = seg[segN - 1];
                    decalate.Add(last.a + last.dir * pts[n - 2].GetDistanceTo(pts[n - 1]));
                    continue;
                }
                var (a1, d1) = seg[(i - 1 + segN) % segN];
                var (a2, d2) = seg[i % segN];
                // Each corner is where the offset lines of its two neighbouring segments meet; for
                // parallel neighbours, the offset start of the second segment is used.
                decalate.Add(Intersectie(a1, d1, a2, d2) ?? a2);
            }
            return decalate;
        }

        /// <summary>
        /// Shoelace formula: positive for counter-clockwise order; the unit square
        /// (0,0),(1,0),(1,1),(0,1) sums to 2, which gives 1.
        /// </summary>
        private static double ArieSemnata(List<Point2d> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2;
        }
    }
}
