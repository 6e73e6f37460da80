/*
 * Applies validated drawing edits inside an open AutoCAD transaction: Aplica switches on the
 * operation's type string to change layers, text, attributes and geometry, insert blocks, hatches
 * and aligned dimensions, and hands other type families to separate appliers. Entities it creates
 * are added through Adauga, and their handles are appended to the operation's handle list, so the
 * caller can see what was created. The annotation helpers below turn raw properties into MText
 * contents, text heights, dimension-chain vertices and normals, level labels, table rows and
 * leader arrows. DescrieAdnotare checks annotation properties with these same helpers and fills in
 * the operation's readable description.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BriveTro.AutoCad;

/// <summary>
/// Operatiile care modifica desenul si executia lor, pe document si transactie AutoCAD.
/// Selectia lucreaza pe „handle-urile” obiectelor.
/// </summary>
internal static partial class Modificari
{
    /// <summary>
    /// Array.IndexOf uses default string equality, so the type must match an entry of
    /// TipuriAdnotari exactly, including case.
    /// </summary>
    internal static bool EAdnotare(string tip) => Array.IndexOf(TipuriAdnotari, tip) >= 0;

    /// <summary>Aplica o operatie validata (proprietati in forma normalizata).</summary>
    private static void Aplica(Database db, Transaction tr, Op o)
    {
        var p = o.P;
        // Case labels are exact lowercase names; a type that matches no label and no family in the
        // default branch does nothing.
        switch (o.Tip)
        {
            case "strat":
            {
                // The layer is resolved once with trebuie: true and then assigned to every listed
                // entity, each opened for write.
                var strat = Strat(db, tr, T(p, "strat"), trebuie: true);
                foreach (var h in o.Handles) Ent(db, tr, h, OpenMode.ForWrite).Layer = strat;
                break;
            }
            case "strat_nou":
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var nou = new LayerTableRecord { Name = T(p, "nume").Trim() };
                // The colour index is truncated and clamped to 1..255, so 7.9 gives 7, 0 gives 1
                // and 300 gives 255.
                if (D(p, "culoare") is double ci) nou.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)Math.Max(1, Math.Min(255, (int)ci)));
                lt.Add(nou);
                // The record must already be in the layer table before the transaction is told
                // about it.
                tr.AddNewlyCreatedDBObject(nou, true);
                break;
            }
            case "strat_stare":
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var lay = (LayerTableRecord)tr.GetObject(lt[T(p, "nume")], OpenMode.ForWrite);
                // Each flag changes only when present; `pornit` is inverted because the layer
                // property means off.
                if (JsonCititor.Bool(p, "pornit") is bool pornit) lay.IsOff = !pornit;
                if (JsonCititor.Bool(p, "inghetat") is bool inghetat) lay.IsFrozen = inghetat;
                if (JsonCititor.Bool(p, "blocat") is bool blocat) lay.IsLocked = blocat;
                break;
            }
            case "text":
            {
                // Only the first handle is used.
                var e = Ent(db, tr, o.Handles[0], OpenMode.ForWrite);
                if (e is DBText t) t.TextString = T(p, "text");
                else if (e is MText m) m.Contents = T(p, "text").Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}");
                break;
            }
            case "text_nou":
            {
                var t = new DBText { Position = Pct(p, "x", "y"), TextString = T(p, "text") };
                t.SetDatabaseDefaults(db);
                // Height is required here, unlike in InaltimeText, which falls back to drawing
                // defaults.
                t.Height = Cere(p, "inaltime");
                if (D(p, "rotatie_grade") is double rg) t.Rotation = Rad(rg);
                // Only an explicit true centres the text; a missing value counts as false.
                bool centrat = JsonCititor.Bool(p, "centrat") == true;
                if (centrat)
                {
                    t.HorizontalMode = TextHorizontalMode.TextCenter;
                    t.VerticalMode = TextVerticalMode.TextVerticalMid;
                    // For middle-centre alignment, the alignment point, not Position, fixes where
                    // the text sits.
                    t.AlignmentPoint = Pct(p, "x", "y");
                }
                // The text is added to the database before AdjustAlignment runs, and its handle is
                // recorded.
                o.Handles.Add(Adauga(db, tr, t, p));
                // Dimensiunea INAINTE de aliniere: AdjustAlignment re-aseaza pe baza lui.
                t.Height = Cere(p, "inaltime");
                if (centrat) t.AdjustAlignment(db);
                break;
            }
            case "atribut":
            {
                // The reference is only read; each attribute is opened for write on its own, and
                // the cast fails if the handle is not a block reference.
                var br = (BlockReference)Ent(db, tr, o.Handles[0], OpenMode.ForRead);
                // Tags are compared trimmed and case-insensitively, and every matching attribute
                // gets the value, duplicates included.
                foreach (ObjectId id in br.AttributeCollection)
                    if (tr.GetObject(id, OpenMode.ForWrite, false) is AttributeReference ar
                        && string.Equals(ar.Tag, T(p, "eticheta").Trim(), StringComparison.OrdinalIgnoreCase))
                        ar.TextString = T(p, "valoare");
                break;
            }
            case "polilinie":
            {
                var pts = Puncte(p, 2);
                var pl = new Polyline();
                // Vertices get zero bulge and width, so every segment is straight.
                for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0);
                // The polyline is closed unless `inchisa` is given as false.
                pl.Closed = JsonCititor.Bool(p, "inchisa") ?? true;
                o.Handles.Add(Adauga(db, tr, pl, p));
                break;
            }
            case "linie":
                o.Handles.Add(Adauga(db, tr, new Line(Pct(p, "x1", "y1"), Pct(p, "x2", "y2")), p));
                break;
            case "bloc":
            {
                // `obiect` are prioritate: piesa din biblioteca se defineste in desen la nevoie.
                string nume = T(p, "nume").Trim();
                // A non-empty `obiect` replaces `nume` with the block that the library defines,
                // and a piece missing from the library throws.
                if (T(p, "obiect").Trim() is { Length: > 0 } obiect)
                    nume = BibliotecaBlocuri.Defineste(db, tr, BibliotecaBlocuri.Gaseste(obiect)
                        ?? throw new InvalidOperationException($"piesa „{obiect}” nu mai e in biblioteca"));
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var def = (BlockTableRecord)tr.GetObject(bt[nume], OpenMode.ForRead);
                // An explicit `scara` wins; otherwise FactorUnitati derives the scale from the
                // definition and the drawing.
                double scara = D(p, "scara") ?? FactorUnitati(def, db);
                Point3d colt = Pct(p, "x", "y");
                // `marime` overrides both and sets the larger side of the block's box: a 4 × 2 box
                // with marime 10 gives scale 2.5.
                if (D(p, "marime") is double marime && marime > 0 && CutieBloc(tr, def) is Extents3d cutie)
                {
                    double gabarit = Math.Max(cutie.MaxPoint.X - cutie.MinPoint.X, cutie.MaxPoint.Y - cutie.MinPoint.Y);
                    // A box of near-zero size leaves the earlier scale in place rather than
                    // dividing by it.
                    if (gabarit > 1e-9) scara = marime / gabarit;
                }
                double rot = Rad(D(p, "rotatie_grade") is double r ? r : 0);
                // `ancora: centru` — punctul dat devine centrul cutiei piesei, nu colt.
                if (T(p, "ancora") == "centru" && CutieBloc(tr, def) is Extents3d cut)
                {
                    // The box centre in block coordinates is scaled, rotated by rot and subtracted
                    // from the given point: a 0..2 box at scale 1, rotation 0 and point (10, 10)
                    // is inserted at (9, 9).
                    double cx = (cut.MinPoint.X + cut.MaxPoint.X) / 2 * scara,
                           cy = (cut.MinPoint.Y + cut.MaxPoint.Y) / 2 * scara;
                    colt = new Point3d(
                        colt.X - (cx * Math.Cos(rot) - cy * Math.Sin(rot)),
                        colt.Y - (cx * Math.Sin(rot) + cy * Math.Cos(rot)), colt.Z);
                }
                var brf = new BlockReference(colt, def.ObjectId) { ScaleFactors = new Scale3d(scara), Rotation = rot };
                // The reference is added to the database before attributes are appended to it.
                o.Handles.Add(Adauga(db, tr, brf, p));
                var valori = p.TryGetValue("atribute", out object? av) && av is Dictionary<string, object?> atribute
                    ? atribute : new Dictionary<string, object?>();
                // A block without attribute definitions gets no attribute references.
                if (!def.HasAttributeDefinitions) break;
                foreach (ObjectId idAtt in def)
                {
                    // Non-attribute entities and constant attributes are skipped; constant values
                    // come from the definition itself.
                    if (tr.GetObject(idAtt, OpenMode.ForRead) is not AttributeDefinition adef || adef.Constant) continue;
                    var ar = new AttributeReference();
                    // BlockTransform places the attribute by the reference's insertion point,
                    // scale and rotation.
                    ar.SetAttributeFromBlock(adef, brf.BlockTransform);
                    // Keys match tags case-insensitively; an unmatched tag keeps the definition's
                    // default text.
                    string? cheie = valori.Keys.FirstOrDefault(k =>
                        string.Equals(k, adef.Tag, StringComparison.OrdinalIgnoreCase));
                    if (cheie is not null) ar.TextString = Convert.ToString(valori[cheie], CultureInfo.InvariantCulture);
                    brf.AttributeCollection.AppendAttribute(ar);
                    tr.AddNewlyCreatedDBObject(ar, true);
                }
                break;
            }
            case "muta":
            {
                // A missing dx or dy counts as 0.
                double dx = D(p, "dx").GetValueOrDefault(), dy = D(p, "dy").GetValueOrDefault();
                var m = Matrix3d.Displacement(new Vector3d(dx, dy, 0));
                // The rotation needs both centre coordinates. In the product, the rotation applies
                // first and the displacement second.
                if (D(p, "rotire_grade") is double grade && grade != 0)
                    m *= Matrix3d.Rotation(Rad(grade), Vector3d.ZAxis, new Point3d(Cere(p, "centru_x"), Cere(p, "centru_y"), 0));
                foreach (string h in o.Handles) Ent(db, tr, h, OpenMode.ForWrite).TransformBy(m);
                break;
            }
            case "sterge":
                // Every listed entity is erased.
                foreach (string h in o.Handles) Ent(db, tr, h, OpenMode.ForWrite).Erase();
                break;
            case "hasura":
            {
                // The boundary is the first handle.
                var contur = Ent(db, tr, o.Handles[0], OpenMode.ForRead);
                var h = new Hatch();
                string idH = Adauga(db, tr, h, p);   // adaugat INAINTE de AppendLoop
                h.SetHatchPattern(HatchPatternType.PreDefined,
                    (T(p, "model").Trim().Length > 0 ? T(p, "model").Trim() : "SOLID").ToUpperInvariant());
                // Only a positive scale replaces the default pattern scale.
                if (D(p, "scara") is double sc && sc > 0) h.PatternScale = sc;
                // Associativity is set before the loop is appended, so the hatch follows its
                // boundary.
                h.Associative = true;
                h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { contur.ObjectId });
                h.EvaluateHatch(true);
                // The handle is recorded only after the loop is added and the hatch evaluated.
                o.Handles.Add(idH);
                break;
            }
            case "cota":
            {
                var p1 = Pct(p, "x1", "y1");
                var p2 = Pct(p, "x2", "y2");
                // The default offset is a tenth of the length: (0,0)–(10,0) gives 1.
                double dist = D(p, "distanta") ?? p1.DistanceTo(p2) / 10.0;
                var directie = (p2 - p1).GetNormal();
                // The normal is the direction turned left; in that example it is (0, 1), so the
                // dimension line passes through (5, 1).
                var normala = new Vector3d(-directie.Y, directie.X, 0);
                var m = new Point3d((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, 0) + normala * dist;
                // An empty text string makes the dimension show its measured length.
                o.Handles.Add(Adauga(db, tr, new AlignedDimension(p1, p2, m, "", db.Dimstyle), p));
                break;
            }
            default:
                // The families are tested in this order and the first match applies the operation.
                if (EPlansa(o.Tip))
                {
                    AplicaPlansa(db, tr, o);
                    break;
                }
                if (EDesen(o.Tip))
                {
                    AplicaDesen(db, tr, o);
                    break;
                }
                if (EGeoref(o.Tip))
                {
                    AplicaGeoref(db, tr, o);
                    break;
                }
                if (ESetare(o.Tip))
                {
                    AplicaSetare(db, tr, o);
                    break;
                }
                if (ESchita(o.Tip))
                {
                    AplicaSchita(db, tr, o);
                    break;
                }
                if (EAdnotare(o.Tip))
                {
                    AplicaAdnotare(db, tr, o);
                }
                break;
        }
    }

    // ----- adnotari --------------------------------------------------------

    /// <summary>
    /// Inaltimea textului: proprietatea `inaltime`, altfel inaltimea implicita a desenului (TEXTSIZE),
    /// altfel 2.5 — mereu pozitiva.
    /// </summary>
    private static double InaltimeText(Database db, Dictionary<string, object?> p, string cheie = "inaltime")
    {
        // An explicit height is used even if it is not positive, and it then throws. TEXTSIZE is
        // used only when positive, so with TEXTSIZE 0 the height is 2.5.
        double inaltime = D(p, cheie) ?? (db.Textsize > 0 ? db.Textsize : 2.5);
        if (inaltime <= 0) throw new ArgumentException($"`{cheie}` trebuie sa fie pozitiva");
        return inaltime;
    }

    /// <summary>Textul pentru MText: rupturile de rand (reale ori scrise ca \n) devin \P.</summary>
    private static string Contents(string text) => (text ?? "")
        .Replace("\r\n", "\n").Replace(@"\r\n", "\n").Replace(@"\n", "\n").Replace("\n", @"\P");

    /// <summary>Numarul de randuri al textului in MText.</summary>
    private static int NrRanduri(string text) => Contents(text).Split(new[] { @"\P" }, StringSplitOptions.None).Length;

    /// <summary>
    /// Varfurile unui lant de cote: polilinia data prin `handle`, altfel punctele date. Intoarce (inchis, varfuri).
    /// </summary>
    private static (bool inchis, List<Point2d> pts) VarfuriLant(Database db, Transaction tr,
        Dictionary<string, object?> p)
    {
        // A non-empty `handle` takes precedence over `puncte`; it is trimmed and uppercased before
        // lookup.
        if (T(p, "handle").Trim().Length > 0)
        {
            var e = Ent(db, tr, T(p, "handle").Trim().ToUpperInvariant(), OpenMode.ForRead);
            if (e is not Polyline pl)
                throw new ArgumentException($"lantul de cote merge pe o polilinie (LWPOLYLINE); {e.GetType().Name} nu e");
            // Only the 2D vertices are taken; arc bulges are ignored.
            var varfuri = Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint2dAt).ToList();
            return (pl.Closed, varfuri);
        }
        // Given points form an open chain unless `inchis` is true.
        return (JsonCititor.Bool(p, "inchis") ?? false, Puncte(p, 2));
    }

    /// <summary>Normala unui segment: spre exteriorul conturului inchis, ori spre partea ceruta.</summary>
    private static Vector3d Normala(Point2d a, Point2d b, bool inchis, double arieSemn, string parte)
    {
        var t = (b - a).GetNormal();
        var n = new Vector3d(-t.Y, t.X, 0);
        // For a closed contour, positive signed area (counterclockwise) puts the left side inside,
        // so the normal is flipped; on the bottom edge of a counterclockwise square, (0, 1)
        // becomes (0, -1).
        if (inchis) return arieSemn > 0 ? -n : n;
        // An open chain goes to the left unless `parte` is "dreapta", in any case.
        return string.Equals(parte, "dreapta", StringComparison.OrdinalIgnoreCase) ? -n : n;
    }

    /// <summary>Cota de nivel scrisa cu semn si doua zecimale.</summary>
    private static string FormatNivel(double v) =>
        (Math.Abs(v) < 0.0005 ? "±" : v > 0 ? "+" : "-") + Math.Abs(v).ToString("0.00",
            System.Globalization.CultureInfo.GetCultureInfo("ro-RO"));

    /// <summary>Randurile tabelului; primul e capul de tabel.</summary>
    private static List<List<string>> Randuri(Dictionary<string, object?> p)
    {
        // `randuri` must be a non-empty list.
        if (!p.TryGetValue("randuri", out object? r) || r is not List<object?> list || list.Count == 0)
            throw new ArgumentException("lipseste `randuri` (lista de randuri; primul = capul de tabel)");
        // A row that is not a list becomes a single cell, and null cells become empty strings.
        var randuri = list.Select(x =>
            x is List<object?> celule
                ? celule.Select(y => y is null ? "" : Convert.ToString(y, CultureInfo.InvariantCulture)!).ToList()
                : new List<string> { Convert.ToString(x, CultureInfo.InvariantCulture)! }).ToList();
        // The limits are checked on the converted rows: at most 500 rows, and no row wider than 20
        // cells.
        if (randuri.Count > 500) throw new ArgumentException("cel mult 500 de randuri intr-un tabel");
        if (randuri.Max(x => x.Count) > 20) throw new ArgumentException("cel mult 20 de coloane");
        return randuri;
    }

    /// <summary>
    /// Checks an annotation's properties and writes o.Descriere; the layer is required to exist
    /// only when `strat` is non-empty.
    /// </summary>
    private static void DescrieAdnotare(Database db, Transaction tr, Dictionary<string, object?> p, Op o)
    {
        Strat(db, tr, T(p, "strat"), T(p, "strat").Length > 0);
        switch (o.Tip)
        {
            case "lant_cote":
            {
                var (inchis, pts) = VarfuriLant(db, tr, p);
                // A closed chain has one dimension per vertex and an open one has one fewer: 4
                // points give 4 closed or 3 open.
                int nr = inchis ? pts.Count : pts.Count - 1;
                if (nr < 1) throw new ArgumentException("lantul are nevoie de cel putin 2 puncte");
                if (nr > MaxOperatii) throw new ArgumentException($"cel mult {MaxOperatii} de cote intr-un lant");
                var dist = Enumerable.Range(0, nr)
                    .Select(i => pts[i].GetDistanceTo(pts[(i + 1) % pts.Count])).ToList();
                // A zero-length segment is rejected before any dimension is described.
                if (dist.Any(x => x <= 0)) throw new ArgumentException("doua varfuri consecutive coincid");
                o.Descriere = $"Lant de {nr} cote " + (inchis ? "pe conturul inchis" : "pe linia frinta")
                    + (T(p, "handle").Length > 0 ? $" {T(p, "handle").ToUpperInvariant()}" : "")
                    + ": " + string.Join(" · ", dist.Take(8).Select(Nr)) + (nr > 8 ? " …" : "") + StratTxt(p);
                break;
            }
            case "cota_nivel":
            {
                var colt = Pct(p, "x", "y");
                // `valoare` is required; FormatNivel labels values under 0.0005 in magnitude with
                // ±.
                double v = Cere(p, "valoare");
                o.Descriere = $"Cota de nivel „{FormatNivel(v)}” la ({Nr(colt.X)}; {Nr(colt.Y)})" + StratTxt(p);
                break;
            }
            case "mleader":
            {
                string text = T(p, "text");
                if (text.Length == 0) throw new ArgumentException("lipseste `text`");
                var colt = Pct(p, "x", "y");
                // Sageti throws when arrows are missing or malformed, so the description is built
                // only from valid ones.
                var sageti = Sageti(p);
                o.Descriere = $"Indicatie „{Scurt(text)}” la ({Nr(colt.X)}; {Nr(colt.Y)}), "
                    + $"{sageti.Count}{(sageti.Count == 1 ? " sageata" : " sageti")}" + StratTxt(p);
                break;
            }
            case "mtext":
            {
                string text = T(p, "text");
                if (text.Length == 0) throw new ArgumentException("lipseste `text`");
                var colt = Pct(p, "x", "y");
                // The height goes through InaltimeText, so a non-positive `inaltime` fails here.
                o.Descriere = $"Text pe {NrRanduri(text)} randuri „{Scurt(text)}” la ({Nr(colt.X)}; {Nr(colt.Y)}), inaltime {Nr(InaltimeText(db, p))}" + StratTxt(p);
                break;
            }
            case "tabel":
            {
                var randuri = Randuri(p);
                var colt = Pct(p, "x", "y");
                string titlu = T(p, "titlu");
                // The column count is the widest row, since rows may differ in length.
                o.Descriere = $"Tabel {(titlu.Length > 0 ? "„" + Scurt(titlu) + "” " : "")}{randuri.Count} randuri × {randuri.Max(x => x.Count)} coloane, coltul stinga-sus la ({Nr(colt.X)}; {Nr(colt.Y)})" + StratTxt(p);
                break;
            }
        }
    }

    /// <summary>Sagetile unui mleader: punctele aratate, cel putin una.</summary>
    private static List<Point3d> Sageti(Dictionary<string, object?> p)
    {
        if (!p.TryGetValue("sageti", out object? sv) || sv is not List<object?> lista || lista.Count == 0)
            throw new ArgumentException("lipseste `sageti` (punctele aratate: [[x, y], …])");
        var rez = new List<Point3d>();
        foreach (var x in lista)
        {
            if (x is not List<object?> punct || punct.Count < 2)
                throw new ArgumentException("o sageata e [x, y]");
            rez.Add(new Point3d(Convert.ToDouble(punct[0], CultureInfo.InvariantCulture),
                Convert.ToDouble(punct[1], CultureInfo.InvariantCulture), 0));
        }
        // The 20-arrow limit is checked after all arrows are parsed.
        if (rez.Count > 20) throw new ArgumentException("cel mult 20 de sageti");
        return rez;
    }
}
