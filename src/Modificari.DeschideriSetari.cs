/*
 * Draws wall openings and plan-view stairs into an AutoCAD drawing, and parses the parameters of
 * "setare" operations. Gol finds the saved wall segment under a point, erases it and redraws the
 * pieces on either side of the gap. It then adds window lines, or a door leaf with its swing arc.
 * Scara2D draws flight outlines, treads, a walking line and an end arrow. Every entity created is
 * recorded in o.Handles. The remaining helpers read text lists, wildcards, colours and
 * lineweights, and resolve layer or block names, including names reserved earlier in the same
 * operation through Nou.
 */
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace BriveTro.AutoCad;

internal static partial class Modificari
{
    // ---------- deschideri: peretele se rupe la gol; fereastra = linii pe gol, usa = foaie + arc ----------
    private static void Gol(Database db, Transaction tr, Op o, double f)
    {
        var p = o.P; var q = PuncteM(p, "punct", f, 1)[0];
        // The default width is 0.9 for a door and 1.2 otherwise, passed through M with the scale
        // f.
        var latime = M(p, "latime", o.Tip == "usa" ? 0.9 : 1.2, f);
        var segm = SegmenteSalvate(db, tr);
        // SegSub returns the segment within 0.05·f of q together with q's distance t along it.
        var s = SegSub(segm, q, 0.05 * f) ?? throw new InvalidOperationException("peretele de sub punct nu mai e în desen");
        // The gap is centred on t, for example t = 2 and width 0.9 give a = 1.55 and b = 2.45.
        // Either end may fall outside the segment.
        var (s0, t) = s; var a = t - latime / 2; var b = t + latime / 2;
        StergeSeg(db, tr, s0);
        // The left remainder keeps the original start caps and gets new end caps at a. It is
        // skipped when the gap reaches the segment start.
        if (a > 1e-6) o.Handles.AddRange(DeseneazaSeg(db, tr, new Seg { S = s0.S, E = s0.P(a, 0), DA = s0.DA, DB = s0.DB, A0 = s0.A0, B0 = s0.B0, A1 = s0.P(a, s0.DA), B1 = s0.P(a, s0.DB) }, f));
        // The right remainder is redrawn only if the gap ends before the segment length L. It
        // keeps the original end caps.
        if (b < s0.L - 1e-6) o.Handles.AddRange(DeseneazaSeg(db, tr, new Seg { S = s0.P(b, 0), E = s0.E, DA = s0.DA, DB = s0.DB, A0 = s0.P(b, s0.DA), B0 = s0.P(b, s0.DB), A1 = s0.A1, B1 = s0.B1 }, f));

        Point3d P3(Point2d x) => new(x.X, x.Y, 0);
        if (o.Tip == "fereastra")
        {
            const string strat = "A-FERESTRE";
            // Three lines span the gap: one on each wall face at offsets DA and DB, plus the
            // centre line between them.
            foreach (var w in new[] { s0.DA, s0.DB, (s0.DA + s0.DB) / 2 })
                o.Handles.Add(Pune(db, tr, new Line(P3(s0.P(a, w)), P3(s0.P(b, w))), strat));
            return;
        }
        // Segments starting within 30·f of the opening decide the swing side. With none found, the
        // reference point q + N makes the door open towards N.
        var legate = segm.Where(x => x.S.GetDistanceTo(q) < 30 * f).ToList();
        var mij = legate.Count > 0 ? new Point2d(legate.Average(x => (x.S.X + x.E.X) / 2), legate.Average(x => (x.S.Y + x.E.Y) / 2)) : q + s0.N;
        var sens = (mij - q).DotProduct(s0.N) >= 0 ? 1 : -1;
        // The hinge sits on the wall face on the swing side: the larger offset when sens is +1,
        // the smaller when it is -1.
        var u = sens > 0 ? Math.Max(s0.DA, s0.DB) : Math.Min(s0.DA, s0.DB);
        var l = s0.P(a, u); var l2 = l + s0.N * sens * latime;
        o.Handles.Add(Pune(db, tr, new Line(P3(l), P3(l2)), "A-USI"));
        var u0 = Math.Atan2(s0.N.Y * sens, s0.N.X * sens); var u1 = Math.Atan2(s0.U.Y, s0.U.X);
        // AutoCAD arcs run counter-clockwise from start to end angle. The two angles are ordered
        // by the sign of their wrapped difference so the arc is the quarter between the leaf and
        // the wall, not the remaining three quarters.
        Autodesk.AutoCAD.DatabaseServices.Arc arc = Math.IEEERemainder(u1 - u0, 2 * Math.PI) > 0 ? new(P3(l), latime, u0, u1) : new(P3(l), latime, u1, u0);
        o.Handles.Add(Pune(db, tr, arc, "A-USI"));
    }

    // ---------- scara in plan: contur pe fiecare rampa + trepte, linia de urcare si sageata la capat ----------
    private static void Scara2D(Database db, Transaction tr, Op o, double f)
    {
        // At least two points are required. pas is the tread depth before scaling by f.
        var p = o.P; var pct = PuncteM(p, "puncte", f, 2); var latime = M(p, "latime", 1.0, f); const double pas = 0.28;
        const string strat = "A-SCARI";
        Point3d P3(Point2d x) => new(x.X, x.Y, 0);
        for (var i = 0; i < pct.Count - 1; i++)
        {
            var a = pct[i]; var b = pct[i + 1];
            // lat is half the width, turned left of the flight direction.
            var dir = (b - a).GetNormal(); var lat = new Vector2d(-dir.Y, dir.X) * (latime / 2);
            var pl = new Polyline(); pl.AddVertexAt(0, a + lat, 0, 0, 0); pl.AddVertexAt(1, b + lat, 0, 0, 0); pl.AddVertexAt(2, b - lat, 0, 0, 0); pl.AddVertexAt(3, a - lat, 0, 0, 0); pl.Closed = true;
            o.Handles.Add(Pune(db, tr, pl, strat));
            // With exactly four points, the middle leg is treated as a landing and gets no treads.
            if (!(pct.Count == 4 && i == 1))
            {
                // For example, length 2.8 with f = 1 gives 10 treads, so 9 lines are drawn between
                // the ends. The minimum of 1 avoids dividing by zero.
                var lung = a.GetDistanceTo(b); var trepte = Math.Max(1, (int)Math.Round(lung / (pas * f)));
                for (var j = 1; j < trepte; j++) { var punct = a + dir * (lung * j / trepte); o.Handles.Add(Pune(db, tr, new Line(P3(punct + lat), P3(punct - lat)), strat)); }
            }
        }
        var traseu = new Polyline(); for (var i = 0; i < pct.Count; i++) traseu.AddVertexAt(i, pct[i], 0, 0, 0);
        o.Handles.Add(Pune(db, tr, traseu, strat));

        // The arrow tip is at the last point, with its wings 0.25·f back and 0.1·f to each side.
        var v = pct[^1]; var dirV = (v - pct[^2]).GetNormal(); var perp = new Vector2d(-dirV.Y, dirV.X);
        var sageata = new Polyline(); sageata.AddVertexAt(0, v - dirV * (0.25 * f) + perp * (0.1 * f), 0, 0, 0); sageata.AddVertexAt(1, v, 0, 0, 0); sageata.AddVertexAt(2, v - dirV * (0.25 * f) - perp * (0.1 * f), 0, 0, 0);
        o.Handles.Add(Pune(db, tr, sageata, strat));
    }

    private static bool ESetare(string tip) => tip == "setare";
    private static string Sec(Op o)
    { var s = T(o.P, "sectiune").Trim().ToLowerInvariant(); return Aliasuri.TryGetValue(s, out var c) ? c : s; }
    private static string Act(Op o) => T(o.P, "actiune").Trim().ToLowerInvariant();
    /// <summary>
    /// A "setare" whose action starts with "sterge" is planned as a deletion.
    /// </summary>
    private static string TipPentruPlan(Op o) => o.Tip == "setare" && Act(o).StartsWith("sterge") ? "sterge" : o.Tip;

    private static List<string> Texte(Dictionary<string, object> p, string k)
    {
        // A plain string is returned as-is even if blank. Lists keep only non-blank strings, and
        // any other type yields an empty list.
        if (!p.TryGetValue(k, out var v)) return new();
        if (v is string s) return new List<string> { s };
        if (v is not List<object> lo) return new();
        return lo.OfType<string>().Where(x => x.Trim().Length > 0).ToList();
    }
    /// <summary>
    /// The match is anchored and case-insensitive: * matches any run and ? matches one character,
    /// so "A-*" matches "a-usi". A null name is compared as empty.
    /// </summary>
    private static bool Potriveste(string nume, string tipar) => Regex.IsMatch(nume ?? "", "^" + Regex.Escape(tipar).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

    // culoarea straturilor noi: număr ACI (1–255) sau "#RRGGBB" → True Color
    private static Color? CuloareDin(Dictionary<string, object> p)
    {
        if (!p.TryGetValue("culoare", out var v) || v is null) return null;
        if (v is double d)
        {
            if (d < 1 || d > 255) throw new ArgumentException("`culoare` ACI între 1 și 255, sau \"#RRGGBB\"");
            // The double is truncated by the cast, so 7.9 becomes ACI 7.
            return Color.FromColorIndex(ColorMethod.ByAci, (short)d);
        }
        // The leading # is optional. Any non-double value is matched as its string form.
        var m = Regex.Match(Convert.ToString(v) ?? "", "^#?([0-9a-fA-F]{2})([0-9a-fA-F]{2})([0-9a-fA-F]{2})$");
        if (!m.Success) throw new ArgumentException("`culoare` = număr ACI (1-255) sau \"#RRGGBB\"");
        return Color.FromRgb(Convert.ToByte(m.Groups[1].Value, 16), Convert.ToByte(m.Groups[2].Value, 16), Convert.ToByte(m.Groups[3].Value, 16));
    }

    // grosimea liniei: mm → LineWeight oficial (AutoCAD refuză valori în afara listei)
    private static LineWeight? GrosimeDin(Dictionary<string, object> p)
    {
        var mm = D(p, "grosime_mm"); if (mm is null) return null;
        if (mm is < 0 or > 2.11) throw new ArgumentException("`grosime_mm` între 0 și 2,11");
        var sute = (int)Math.Round(mm.Value * 100);
        // The value is converted to hundredths of a millimetre and snapped to the nearest entry in
        // Grosimi. On a tie, the earlier entry wins.
        return (LineWeight)Grosimi.OrderBy(x => Math.Abs(x - sute)).First();
    }

    // straturile/blocurile create in operatia curenta nu exista inca la transaction → se creeaza la scriere
    private static ObjectId DinTabel(Transaction tr, ObjectId tabel, string nume, string ce)
    {
        var t = (SymbolTable)tr.GetObject(tabel, OpenMode.ForRead);
        if (!string.IsNullOrWhiteSpace(nume) && t.Has(nume)) return t[nume];
        // Names reserved in this operation return ObjectId.Null, so callers must handle Null
        // before the object is created.
        if (!string.IsNullOrWhiteSpace(nume) && _numeNoi is not null && _numeNoi.Contains(ce + "|" + nume)) return ObjectId.Null;
        throw new ArgumentException($"nu există {ce} „{nume}”");
    }
    /// <summary>
    /// The name is recorded only while _numeNoi exists, keyed as "kind|name".
    /// </summary>
    private static void Nou(string ce, string nume) => _numeNoi?.Add(ce + "|" + nume.Trim());

    // straturile pe nume/tipar, nedependente — in ordinea din desen
    private static List<LayerTableRecord> StraturiDupa(Database db, Transaction tr, Dictionary<string, object> p)
    {
        // Entries from both nume and tipar are treated as wildcard patterns.
        var modele = Texte(p, "nume").Concat(Texte(p, "tipar")).ToList();
        if (modele.Count == 0) throw new ArgumentException("dă `nume` (sau `tipar` cu * și ?)");
        var tab = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        var rez = new List<LayerTableRecord>();
        foreach (ObjectId id in tab)
        {
            var r = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Dependent layers are skipped, and the result keeps the layer table's order.
            if (!r.IsDependent && modele.Any(x => Potriveste(r.Name, x))) rez.Add(r);
        }
        if (rez.Count == 0) throw new ArgumentException("niciun strat nu se potrivește cu " + string.Join(", ", modele));
        return rez;
    }
}
