/*
 * Turns an operation (`Op`) and its parameter dictionary into AutoCAD entities. Annotation kinds
 * (aligned dimension chains, level marks, multileaders, multiline text, tables) are built directly
 * by AplicaAdnotare. Drawing kinds go through two steps: DescrieDesen validates the parameters,
 * fills o.Handles with the target handles and writes o.Descriere without adding entities, and
 * AplicaDesen then makes the change. For paralela, multiplica and copiaza, AplicaDesen reads
 * o.Handles as the preview left it, so the preview must run first on the same Op. Each entity
 * added through Adauga has its handle appended to o.Handles, and all angles arrive in degrees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace BriveTro.AutoCad
{
    // Adnotarea (lanț de cote, cotă de nivel, mleader, text, tabel) și utilitățile de
    // desen: construcție primitivă (cerc/arc/dreptunghi), paralele, multiplicări și
    // transformări, fiecare cu previzualizare și aplicare (`Modificari.Op`).
    internal static partial class Modificari
    {
        // — adnotare: lanț de cote · cotă de nivel · mleader · text · tabel —

        private static void AplicaAdnotare(Database db, Transaction tr, Op o)
        {
            var p = o.P; string tip = o.Tip;
            if (tip == "lant_cote")
            {
                // VarfuriLant supplies the vertices and whether the chain is closed; the rest of
                // this branch uses only these two values and the parameters.
                var (inchis, pct) = VarfuriLant(db, tr, p);
                // Sensul (orar/antiorar) dă direcția „afară” a cotelor.
                double arie = 0;
                // Shoelace sum, which equals twice the signed area: positive for counter-clockwise
                // vertices and negative for clockwise ones. For the square (0,0),(1,0),(1,1),(0,1)
                // the terms are 0, 1, 1 and 0, so arie = 2.
                for (int k = 0; k < pct.Count; k++) { Point2d a = pct[k], b = pct[(k + 1) % pct.Count]; arie += a.X * b.Y - b.X * a.Y; }
                double xMin = pct.Min(q => q.X), xMax = pct.Max(q => q.X), yMin = pct.Min(q => q.Y), yMax = pct.Max(q => q.Y);
                // Without `distanta`, the offset is 6% of the bounding-box diagonal. A 30 × 40 box
                // has a diagonal of 50, so the offset is 3. The 1e-6 floor keeps the offset
                // positive when all points coincide.
                double decal = D(p, "distanta")
                    ?? Math.Max(1e-6, 0.06 * Math.Sqrt((xMax - xMin) * (xMax - xMin) + (yMax - yMin) * (yMax - yMin)));
                // An open chain of k points has k − 1 segments, while a closed one has k. The
                // modulo on the next line wraps the last segment back to the first point.
                int nSeg = inchis ? pct.Count : pct.Count - 1;
                for (int i = 0; i < nSeg; i++)
                {
                    Point2d a = pct[i], b = pct[(i + 1) % pct.Count];
                    // Normala chooses the side each dimension goes to, using the segment, whether
                    // the chain is closed, the sign of the area and the optional `parte`.
                    Vector3d n = Normala(a, b, inchis, arie, T(p, "parte"));
                    Point3d p1 = new Point3d(a.X, a.Y, 0), p2 = new Point3d(b.X, b.Y, 0);
                    // The dimension line passes through the segment midpoint moved by decal along
                    // the chosen normal.
                    Point3d loc = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0) + n * decal;
                    // The empty text override makes each aligned dimension show its measured
                    // length in the active dimension style.
                    o.Handles.Add(Adauga(db, tr, new AlignedDimension(p1, p2, loc, "", db.Dimstyle), p));
                }
                return;
            }
            if (tip == "cota_nivel")
            {
                Point3d loc = Pct(p, "x", "y");
                // The symbol is an inverted triangle with its tip on the point. For h = 2.5, s =
                // 1.5, so the base runs from x − 1.5 to x + 1.5 at y + 2.5.
                double h = InaltimeText(db, p, "inaltime"), s = h * 0.6;            // triunghi; text lipit
                var semn = new Polyline();
                semn.AddVertexAt(0, new Point2d(loc.X, loc.Y), 0, 0, 0);
                semn.AddVertexAt(1, new Point2d(loc.X - s, loc.Y + h), 0, 0, 0);
                semn.AddVertexAt(2, new Point2d(loc.X + s, loc.Y + h), 0, 0, 0);
                semn.Closed = true;
                o.Handles.Add(Adauga(db, tr, semn, p));
                var cota = new MText();
                cota.SetDatabaseDefaults(db);
                // `valoare` is required (Cere) and is turned into the label text by FormatNivel.
                cota.Contents = FormatNivel(Cere(p, "valoare"));
                cota.TextHeight = h;
                cota.Attachment = AttachmentPoint.BottomLeft;
                // With bottom-left attachment, the label starts 0.8·h to the right of the tip and
                // 0.2·h above it, beside the triangle.
                cota.Location = new Point3d(loc.X + h * 0.8, loc.Y + h * 0.2, 0);
                o.Handles.Add(Adauga(db, tr, cota, p));
                cota.TextHeight = h;
                return;
            }
            if (tip == "mleader")
            {
                double h = InaltimeText(db, p, "inaltime");
                var ml = new MLeader();
                ml.SetDatabaseDefaults(db);
                ml.ContentType = ContentType.MTextContent;
                var textMl = new MText();
                textMl.SetDatabaseDefaults(db);
                // The raw `text` parameter passes through Contents before it becomes MText
                // content; the mtext branch does the same.
                textMl.Contents = Contents(T(p, "text"));
                textMl.TextHeight = h;
                textMl.Location = Pct(p, "x", "y");
                ml.MText = textMl;
                ml.TextHeight = h;
                // Each point returned by Sageti adds one leader line from that point to the text
                // content, so one mleader can carry several arrows.
                foreach (Point3d sageata in Sageti(p)) ml.AddLeaderLine(sageata);
                o.Handles.Add(Adauga(db, tr, ml, p));
                return;
            }
            if (tip == "mtext")
            {
                double h = InaltimeText(db, p, "inaltime");
                var mt = new MText();
                mt.SetDatabaseDefaults(db);
                mt.Contents = Contents(T(p, "text"));
                mt.TextHeight = h;
                mt.Location = Pct(p, "x", "y");
                double? latime = D(p, "latime");
                // The width is applied only when it is given and positive; otherwise the MText
                // keeps its default width.
                if (latime != null && latime.Value > 0) mt.Width = latime.Value;
                double? rot = D(p, "rotatie_grade");
                // `rotatie_grade` is in degrees and is converted with Rad.
                if (rot != null) mt.Rotation = Rad(rot.Value);
                o.Handles.Add(Adauga(db, tr, mt, p));
                mt.TextHeight = h;
                return;
            }
            if (tip == "tabel")
            {
                var randuri = Randuri(p);
                string titlu = T(p, "titlu");
                double ih = InaltimeText(db, p, "inaltime_text");
                // The column count is the longest row; shorter rows are padded with empty cells
                // below. An empty row list makes Max throw.
                int coloane = randuri.Max(x => x.Count);
                // A non-empty title takes one extra row at the top.
                int randuriTotal = randuri.Count + (titlu.Length > 0 ? 1 : 0);
                var tabel = new Table();
                tabel.SetDatabaseDefaults(db);
                tabel.TableStyle = db.Tablestyle;          // stilul activ
                tabel.Position = Pct(p, "x", "y");
                tabel.SetSize(randuriTotal, coloane);
                // Explicit widths are read only when `latimi` is a list, and each item is
                // converted with the invariant culture.
                List<double> latimi = p.TryGetValue("latimi", out var vl) && vl is List<object> ol
                    ? ol.Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToList() : null;
                // A width that is missing or not positive falls back to max(4, longest text in the
                // column) × 0.75·ih + 1.5·ih. For ih = 2.5 and 10 characters that gives 18.75 +
                // 3.75 = 22.5; a column of short texts gets the 4-character floor of 11.25.
                for (int c = 0; c < coloane; c++)
                    tabel.Columns[c].Width = (latimi != null && c < latimi.Count && latimi[c] > 0)
                        ? latimi[c]
                        : Math.Max(4, randuri.Max(x => c < x.Count ? (x[c] ?? "").Length : 0)) * ih * 0.75 + ih * 1.5;
                // Every row, including the title row, is twice the text height.
                for (int r = 0; r < randuriTotal; r++) tabel.Rows[r].Height = ih * 2;
                int start = 0;
                if (titlu.Length > 0)
                {
                    // The title row is merged across all columns and uses 1.2 times the text
                    // height. start then shifts the data rows down by one.
                    tabel.MergeCells(CellRange.Create(tabel, 0, 0, 0, coloane - 1));
                    tabel.Cells[0, 0].TextString = titlu;
                    tabel.Cells[0, 0].TextHeight = ih * 1.2;
                    start = 1;
                }
                for (int r = 0; r < randuri.Count; r++)
                    for (int c = 0; c < coloane; c++)
                    {
                        tabel.Cells[start + r, c].TextString = c < randuri[r].Count ? randuri[r][c] : "";
                        tabel.Cells[start + r, c].TextHeight = ih;
                    }
                // The layout is regenerated after sizes and contents are set, before the table is
                // added to the drawing.
                tabel.GenerateLayout();
                o.Handles.Add(Adauga(db, tr, tabel, p));
                return;
            }
        }

        // — primitive și utilități de desen: construcție, transformări —

        private static bool EDesen(string tip) => TipuriDesen.Contains(tip);

        // Un punct, sub cheie: `[x, y]`.
        private static Point3d PunctDin(Dictionary<string, object> p, string cheie)
        {
            // A missing key fails with a message showing the expected `[[x, y]]` shape.
            if (!p.ContainsKey(cheie)) throw new ArgumentException("lipseste `" + cheie + "` = [[x, y]]");
            // Reuses the point-list parser by wrapping the value under `puncte`, passing 1, and
            // taking the first point; the result is lifted to z = 0.
            var q = Puncte(new Dictionary<string, object> { ["puncte"] = p[cheie] }, 1)[0];
            return new Point3d(q.X, q.Y, 0);
        }

        // Centrul: `centru`, sau `x`, `y`.
        private static Point3d Centru(Dictionary<string, object> p) =>
            p.ContainsKey("centru") ? PunctDin(p, "centru") : Pct(p, "x", "y");

        /// <summary>
        /// Degrees to radians; for example, 90 becomes π/2.
        /// </summary>
        private static double Rad(double grade) => grade * Math.PI / 180;

        // Previzualizarea: ce se face, fără să se scrie nimic.
        private static void DescrieDesen(Database db, Transaction tr, Op o)
        {
            var p = o.P;
            // Strat is called for a named layer before any validation, and also during the
            // preview.
            if (T(p, "strat").Length > 0) Strat(db, tr, T(p, "strat"), true);
            switch (o.Tip)
            {
                case "cerc":
                {
                    Point3d c = Centru(p); double r = Cere(p, "raza");
                    // Only the radius is range-checked; any centre is accepted.
                    if (r <= 0) throw new ArgumentException("`raza` > 0");
                    o.Descriere = "Cerc nou cu centrul (" + Nr(c.X) + "; " + Nr(c.Y) + "), raza " + Nr(r) + StratTxt(p);
                    break;
                }
                case "arc":
                {
                    Point3d c = Centru(p); double r = Cere(p, "raza");
                    if (r <= 0) throw new ArgumentException("`raza` > 0");
                    double a1 = Cere(p, "unghi_start"), a2 = Cere(p, "unghi_final");
                    // Start and end angles are reported in degrees, counter-clockwise; AplicaDesen
                    // converts them with Rad.
                    o.Descriere = "Arc nou cu centrul (" + Nr(c.X) + "; " + Nr(c.Y) + "), raza " + Nr(r)
                        + ", de la " + Nr(a1) + "° la " + Nr(a2) + "° (trigonometric)" + StratTxt(p);
                    break;
                }
                case "dreptunghi":
                {
                    Point3d p1 = Pct(p, "x1", "y1"), p2 = Pct(p, "x2", "y2");
                    // Absolute differences let the two corners come in any order. The description
                    // reports the lower-left corner, and a zero width or height is rejected.
                    double w = Math.Abs(p2.X - p1.X), h = Math.Abs(p2.Y - p1.Y);
                    if (w <= 0 || h <= 0) throw new ArgumentException("dreptunghiul n-are arie");
                    o.Descriere = "Dreptunghi nou " + Nr(w) + " x " + Nr(h) + " (aria " + Nr(w * h) + ") din ("
                        + Nr(Math.Min(p1.X, p2.X)) + "; " + Nr(Math.Min(p1.Y, p2.Y)) + ")" + StratTxt(p);
                    break;
                }
                case "paralela":
                {
                    // Only the first handle is kept, even if several are given. A null or
                    // non-Curve entity fails the check on the next line.
                    o.Handles = HandlesDin(p).Take(1).ToList();          // una singură
                    if (Ent(db, tr, o.Handles[0]) is not Curve) throw new ArgumentException("paralela se face la o linie, polilinie, arc sau cerc");
                    double d = Cere(p, "distanta");
                    if (d <= 0) throw new ArgumentException("`distanta` > 0 (partea o dai cu `parte`)");
                    // Validated here so that a bad `parte` fails in the preview; AplicaDesen calls
                    // Parte again.
                    string parte = Parte(p);
                    o.Descriere = "Paralelă la " + Nr(d) + " de " + o.Handles[0] + ", " + parte + StratTxt(p);
                    break;
                }
                case "multiplica": case "copiaza":
                {
                    o.Handles = HandlesDin(p);
                    // The looked-up entities are discarded; the loop is kept only for what Ent
                    // does with each handle.
                    foreach (string h in o.Handles) Ent(db, tr, h);
                    double dx = D(p, "dx") ?? 0, dy = D(p, "dy") ?? 0;
                    // copiaza is a single copy, so n is 1. For multiplica, a missing `numar`
                    // becomes 0 and is rejected below.
                    int n = o.Tip == "copiaza" ? 1 : JsonCititor.Intreg(p, "numar") ?? 0;
                    int randuri = JsonCititor.Intreg(p, "randuri") ?? 1;
                    double pasR = D(p, "pas_randuri") ?? 0;
                    if (o.Tip == "multiplica" && (n < 1 || n > MaxOperatii)) throw new ArgumentException($"`numar` = câte copii, între 1 și {MaxOperatii}");
                    // The new copies, (n + 1) per row less the originals, times the entities, are
                    // capped. For example, (50 + 1) × 4 − 1 = 203 copies × 20 = 4060 passes.
                    if (randuri < 1 || randuri > 100 || ((n + 1) * randuri - 1) * o.Handles.Count > 5000)
                        throw new ArgumentException("prea multe copii (cel mult 5000 de entități noi)");
                    // A zero step would place every copy exactly on an original. It is allowed
                    // only when several rows have a non-zero row step.
                    if (dx == 0 && dy == 0 && (randuri == 1 || pasR == 0)) throw new ArgumentException("dă `dx` / `dy` (pasul)");
                    o.Descriere = o.Tip == "copiaza"
                        ? "Copie a " + o.Handles.Count + " entități, mutată cu (" + Nr(dx) + "; " + Nr(dy) + ")"
                        : n + " copii a " + o.Handles.Count + " entități în șir, la pasul (" + Nr(dx) + "; " + Nr(dy) + ")"
                          + (randuri > 1 ? ", pe " + randuri + " rânduri la " + Nr(pasR) : "");
                    break;
                }
                case "oglindeste":
                {
                    o.Handles = HandlesDin(p);
                    foreach (string h in o.Handles) Ent(db, tr, h);
                    if (!p.ContainsKey("axa")) throw new ArgumentException("dă `axa` = [[x1, y1], [x2, y2]]");
                    var axa = Puncte(new Dictionary<string, object> { ["puncte"] = p["axa"] }, 2);
                    // The two axis ends must be distinct points to define a mirror line.
                    if (axa[0].GetDistanceTo(axa[1]) <= 0) throw new ArgumentException("axa are capetele în același punct");
                    o.Descriere = (Copie(p) ? "Copie oglindită" : "Oglindire") + " a " + o.Handles.Count
                        + " entități față de axa (" + Nr(axa[0].X) + "; " + Nr(axa[0].Y) + ") – (" + Nr(axa[1].X) + "; " + Nr(axa[1].Y) + ")";
                    break;
                }
                case "roteste":
                {
                    o.Handles = HandlesDin(p);
                    foreach (string h in o.Handles) Ent(db, tr, h);
                    Point3d c = Centru(p); double a = Cere(p, "unghi");
                    o.Descriere = (Copie(p) ? "Copie rotită" : "Rotire") + " a " + o.Handles.Count + " entități cu "
                        + Nr(a) + "° în jurul (" + Nr(c.X) + "; " + Nr(c.Y) + ")";
                    break;
                }
                case "scaleaza":
                {
                    o.Handles = HandlesDin(p);
                    foreach (string h in o.Handles) Ent(db, tr, h);
                    Point3d c = Centru(p); double f = Cere(p, "factor");
                    if (f <= 0) throw new ArgumentException("`factor` > 0");
                    o.Descriere = (Copie(p) ? "Copie scalată" : "Scalare") + " a " + o.Handles.Count
                        + " entități cu factorul " + Nr(f) + " față de (" + Nr(c.X) + "; " + Nr(c.Y) + ")";
                    break;
                }
            }
        }

        /// <summary>
        /// Copying applies only when `copie` is explicitly true; a missing value or false means the
        /// originals are transformed.
        /// </summary>
        private static bool Copie(Dictionary<string, object> p) => JsonCititor.Bool(p, "copie") == true;

        private static string Parte(Dictionary<string, object> p)
        {
            // Matching ignores case and surrounding spaces. An empty value gets its own message
            // listing both pairs of sides.
            string parte = T(p, "parte").Trim().ToLowerInvariant();
            if (parte.Length == 0) throw new ArgumentException("dă `parte`: stanga / dreapta (față de sensul liniei) sau interior / exterior (la un contur închis)");
            if (parte != "stanga" && parte != "dreapta" && parte != "interior" && parte != "exterior")
                throw new ArgumentException("`parte`: stanga, dreapta, interior sau exterior");
            return parte;
        }

        // Aplicarea.
        private static void AplicaDesen(Database db, Transaction tr, Op o)
        {
            // Aria unei paralele dintr-o singură curbă închisă; altfel NaN.
            double Arie(DBObjectCollection colectie)
            {
                // Any other result (several pieces, an open curve or an empty collection) gives
                // NaN. Every comparison with NaN is false, which decides the choice at the
                // interior/exterior step.
                if (colectie.Count == 1 && colectie[0] is Curve curba && curba.Closed) return curba.Area;
                return double.NaN;
            }

            var p = o.P;
            switch (o.Tip)
            {
                case "cerc":
                    o.Handles.Add(Adauga(db, tr, new Circle(Centru(p), Vector3d.ZAxis, Cere(p, "raza")), p));
                    break;
                case "arc":
                    o.Handles.Add(Adauga(db, tr, new Arc(Centru(p), Cere(p, "raza"), Rad(Cere(p, "unghi_start")), Rad(Cere(p, "unghi_final"))), p));
                    break;
                case "dreptunghi":
                {
                    Point3d p1 = Pct(p, "x1", "y1"), p2 = Pct(p, "x2", "y2");
                    var pl = new Polyline();
                    pl.AddVertexAt(0, new Point2d(p1.X, p1.Y), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d(p2.X, p1.Y), 0, 0, 0);
                    pl.AddVertexAt(2, new Point2d(p2.X, p2.Y), 0, 0, 0);
                    pl.AddVertexAt(3, new Point2d(p1.X, p2.Y), 0, 0, 0);
                    pl.Closed = true;
                    o.Handles.Add(Adauga(db, tr, pl, p));
                    break;
                }
                case "paralela":
                {
                    // The source handle is the one DescrieDesen stored at index 0.
                    var c = (Curve)Ent(db, tr, o.Handles[0])!;

                    DBObjectCollection Incearca(double distanta)
                    {
                        // Any offset failure becomes an empty collection, which the check after
                        // the branches turns into a single readable error.
                        try { return c.GetOffsetCurves(distanta); }
                        catch { return new DBObjectCollection(); }
                    }

                    double d = Cere(p, "distanta");
                    string parte = Parte(p);
                    DBObjectCollection rez;
                    if (parte == "interior" || parte == "exterior")
                    {
                        if (!c.Closed) throw new InvalidOperationException("interior / exterior merg doar la un contur închis; aici dă stanga / dreapta");
                        double aria = c.Area;
                        // Both sides are offset, and the one whose single closed result encloses
                        // more area than the original is taken as outside. If the d offset fails,
                        // its NaN area loses the comparison and the −d side counts as outside.
                        var stanga = Incearca(d); var dreapta = Incearca(-d);
                        var afara = Arie(stanga) > aria ? stanga : dreapta;         // cea care iese din contur
                        var interior = ReferenceEquals(afara, stanga) ? dreapta : stanga;
                        rez = parte == "exterior" ? afara : interior;
                        // The curves of the side that is not used are never added to the drawing,
                        // so they are disposed here.
                        foreach (DBObject x in parte == "exterior" ? interior : afara) x.Dispose();   // partea nefolosită
                    }
                    else
                    {
                        // dreapta offsets by +d and stanga by −d. For curves other than lines and
                        // polylines, a note asks the user to check the side.
                        rez = Incearca(parte == "dreapta" ? d : -d);
                        if (rez.Count > 0 && rez[0] is Curve && c is not Autodesk.AutoCAD.DatabaseServices.Line and not Polyline)
                            o.Atentie = "La arce și cercuri „stânga/dreapta” e față de sensul trigonometric: verifică partea.";
                    }
                    if (rez.Count == 0) throw new InvalidOperationException("paralela nu iese la distanța asta (conturul se strânge prea mult)");
                    foreach (DBObject obj in rez)
                    {
                        var ent = (Entity)obj;
                        o.Handles.Add(Adauga(db, tr, ent, p));
                        // Without `strat`, the new curves take the layer of the source curve. This
                        // is set on each entity after Adauga.
                        if (T(p, "strat").Length == 0) ent.Layer = c.Layer;
                    }
                    // Removes the source handle left by the preview, so o.Handles ends with only
                    // the new curves.
                    o.Handles.RemoveAt(0);                                          // originalul rămâne
                    break;
                }
                case "multiplica": case "copiaza":
                {
                    double dx = D(p, "dx") ?? 0, dy = D(p, "dy") ?? 0;              // pasul în șir
                    // `numar` is present here because the preview rejected a missing value (read
                    // as 0) for multiplica.
                    int n = o.Tip == "copiaza" ? 1 : JsonCititor.Intreg(p, "numar").Value;
                    int randuri = JsonCititor.Intreg(p, "randuri") ?? 1;
                    double pasR = D(p, "pas_randuri") ?? 0;
                    // The originals are copied out before the list is cleared, so o.Handles ends
                    // with the new copies only.
                    var originale = o.Handles.ToList();
                    o.Handles.Clear();
                    // For n = 2, randuri = 2, dx = 10 and pas_randuri = 5: row 0 gives offsets
                    // (10,0) and (20,0); row 1 gives (0,5), (10,5) and (20,5). That makes 5 copies
                    // of each original, which is (n + 1) × rows − 1.
                    for (int r = 0; r < randuri; r++)
                        for (int i = r == 0 ? 1 : 0; i <= n; i++)                   // la (0,0) sunt deja cele originale
                            foreach (string h in originale)
                                o.Handles.Add(CopieCu(db, tr, h, Matrix3d.Displacement(new Vector3d(dx * i, dy * i + pasR * r, 0))));
                    break;
                }
                case "oglindeste":
                {
                    // The axis is parsed again from the parameters, and its ends are lifted to z =
                    // 0 to build the mirror line.
                    var axa = Puncte(new Dictionary<string, object> { ["puncte"] = p["axa"] }, 2);
                    Transforma(db, tr, o, Matrix3d.Mirroring(new Line3d(new Point3d(axa[0].X, axa[0].Y, 0), new Point3d(axa[1].X, axa[1].Y, 0))));
                    break;
                }
                case "roteste":
                    // Rotation about the Z axis through the centre; a positive angle turns the
                    // entities counter-clockwise.
                    Transforma(db, tr, o, Matrix3d.Rotation(Rad(Cere(p, "unghi")), Vector3d.ZAxis, Centru(p)));
                    break;
                case "scaleaza":
                    // Uniform scaling about the centre; the preview already rejected factors that
                    // are not positive.
                    Transforma(db, tr, o, Matrix3d.Scaling(Cere(p, "factor"), Centru(p)));
                    break;
            }
        }
    }
}
