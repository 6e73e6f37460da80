using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcRtEx = Autodesk.AutoCAD.Runtime.Exception;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BriveTro.AutoCad;

/// <summary>
/// Planșele (cartușul, planșa, desenul pe planșă, câmpurile cartușului), georeferința desenului
/// și copiile / transformările operațiilor de desen.
/// </summary>
internal static partial class Modificari
{
    private static bool EPlansa(string tip) => TipuriPlanse.Contains(tip);

    /// <summary>
    /// Validează și descrie o operație de planșă fără să atingă desenul. O planșă propusă mai sus
    /// în aceeași listă (<c>_planseNoi</c>, cu cartușul ei în <c>_cartuseNoi</c>) contează ca existentă.
    /// </summary>
    private static void DescriePlansa(Database db, Transaction tr, Op o)
    {
        var p = o.P;
        // Planșa din `plansa`: existentă (l) sau propusă mai sus (l null).
        string Plansa(out Layout? l)
        {
            string n = T(p, "plansa").Trim();
            if (n.Length == 0) throw new ArgumentException("lipseste `plansa`");
            l = _planseNoi?.Contains(n) == true ? null : LayoutDupaNume(db, tr, n);
            return n;
        }
        switch (o.Tip)
        {
            case "cartus":
            {
                string f = Format(p), nume = NumeCartus(f, Vertical(p));
                bool are = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Has(nume);
                o.Descriere = $"Cartușul DALTELOR „{nume}” (definiție de bloc)" + (are ? ": desenul îl are deja, rămâne cum e" : "");
                break;
            }
            case "plansa":
            {
                string nume = T(p, "nume").Trim();
                if (nume.Length == 0) throw new ArgumentException("lipseste `nume` (numele planșei noi)");
                SymbolUtilityServices.ValidateSymbolName(nume, false);
                if (((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)).Contains(nume) || _planseNoi?.Contains(nume) == true)
                    throw new ArgumentException($"planșa „{nume}” există deja");
                string f = Format(p);
                bool v = Vertical(p);
                Valori(p);
                (_planseNoi ??= new(StringComparer.OrdinalIgnoreCase)).Add(nume);
                (_cartuseNoi ??= new(StringComparer.OrdinalIgnoreCase)).Add(nume);
                o.Descriere = $"Planșă nouă „{nume}” pe {f} {(v ? "vertical" : "orizontal")}, cu cartușul DALTELOR"
                    + (T(p, "titlu").Length > 0 ? $", titlul „{Scurt(T(p, "titlu"))}”" : "");
                break;
            }
            case "desen":
            {
                string nume = Plansa(out _);
                double s = Cere(p, "scara");
                if (s <= 0) throw new ArgumentException("`scara` > 0 (numitorul: 50 pentru 1:50)");
                var (a, b) = Fereastra(db, p);
                if (p.ContainsKey("pozitie")) Puncte(new Dictionary<string, object?> { ["puncte"] = p["pozitie"] }, 1);
                MmPeUnitate(db, out string? at);
                o.Atentie = at;
                o.Descriere = $"Desen pe planșa „{nume}” la {Scara(s)}: modelul din ({Nr(a.X)}; {Nr(a.Y)}) – ({Nr(b.X)}; {Nr(b.Y)})";
                break;
            }
            case "cartus_completeaza":
            {
                string nume = Plansa(out var l);
                if (l is null ? _cartuseNoi?.Contains(nume) != true : CartusPePlansa(db, tr, l, OpenMode.ForRead) is null)
                    throw new ArgumentException($"planșa „{nume}” n-are cartuș DALTELOR");
                var vals = Valori(p);
                if (vals.Count == 0) throw new ArgumentException("dă `valori` = {câmp: text} (" + string.Join(", ", Celule.Select(c => c.Atrib)) + ")");
                o.Descriere = $"Cartușul planșei „{nume}”: " + string.Join(", ", vals.Select(x => $"{x.Key} „{Scurt(x.Value)}”"));
                break;
            }
        }
    }

    /// <summary>Formatul foii (o cheie din <c>Formate</c>), din `format`; implicit A3.</summary>
    private static string Format(Dictionary<string, object?> p)
    {
        string f = T(p, "format").Trim().ToUpperInvariant();
        if (f.Length == 0) return "A3";
        return Formate.ContainsKey(f) ? f : throw new ArgumentException("`format`: " + string.Join(", ", Formate.Keys));
    }

    /// <summary>Orientarea foii, din `orientare` (orizontal, implicit, sau vertical).</summary>
    private static bool Vertical(Dictionary<string, object?> p)
    {
        string o = T(p, "orientare").Trim().ToLowerInvariant();
        if (o.Length == 0 || o.StartsWith("oriz")) return false;
        return o.StartsWith("vert") ? true : throw new ArgumentException("`orientare`: orizontal sau vertical");
    }

    /// <summary>Numele blocului cartușului; prefixul „DALTELOR ” îl face recunoscut de planse_detalii.</summary>
    private static string NumeCartus(string format, bool vertical) => $"DALTELOR cartus {format} {(vertical ? "vertical" : "orizontal")}";

    /// <summary>Lățimea și înălțimea foii în mm; verticală = latura lungă în sus.</summary>
    private static (double L, double H) Foaie(string format, bool vertical)
    {
        var (lunga, scurta) = Formate[format];
        return vertical ? (scurta, lunga) : (lunga, scurta);
    }

    /// <summary>Planșa cu numele dat (nu Model); eroare dacă nu există.</summary>
    private static Layout LayoutDupaNume(Database db, Transaction tr, string nume)
    {
        var d = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        if (nume.Length > 0 && d.Contains(nume) && tr.GetObject(d.GetAt(nume), OpenMode.ForRead) is Layout { ModelType: false } l) return l;
        throw new ArgumentException($"planșa „{nume}” nu există (fă-o întâi cu operația `plansa`)");
    }

    /// <summary>Cartușul DALTELOR inserat pe planșă (primul bloc „DALTELOR …”), deschis cu <paramref name="mod"/>; null dacă nu e.</summary>
    private static BlockReference? CartusPePlansa(Database db, Transaction tr, Layout l, OpenMode mod)
    {
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(l.BlockTableRecordId, OpenMode.ForRead))
            if (tr.GetObject(id, OpenMode.ForRead, false) is BlockReference br && ((BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead))
                    .Name.StartsWith("DALTELOR ", StringComparison.OrdinalIgnoreCase))
            {
                if (mod == OpenMode.ForWrite) br.UpgradeOpen();
                return br;
            }
        return null;
    }

    /// <summary>
    /// Câmpurile cartușului din obiectul `valori` ({câmp: text}), după eticheta cu litere mici (cheile
    /// din <c>Celule</c>); un câmp necunoscut e eroare.
    /// </summary>
    private static Dictionary<string, string> Valori(Dictionary<string, object?> p)
    {
        var r = new Dictionary<string, string>();
        if (!p.TryGetValue("valori", out var v) || v is null) return r;
        if (v is not Dictionary<string, object?> d) throw new ArgumentException("`valori` e un obiect {câmp: text}");
        foreach (var x in d)
        {
            string k = x.Key.Trim().ToLowerInvariant();
            if (!Celule.Any(c => c.Atrib == k))
                throw new ArgumentException($"cartușul n-are câmpul „{x.Key}” (are: {string.Join(", ", Celule.Select(c => c.Atrib))})");
            r[k] = Convert.ToString(x.Value, CultureInfo.InvariantCulture) ?? "";
        }
        return r;
    }

    /// <summary>
    /// Fereastra din model arătată pe planșă (stânga-jos, dreapta-sus), în unitățile desenului: `fereastra`
    /// = [[x1, y1], [x2, y2]], altfel tot ce e desenat în model.
    /// </summary>
    private static (Point3d, Point3d) Fereastra(Database db, Dictionary<string, object?> p)
    {
        Point2d a, b;
        if (p.ContainsKey("fereastra"))
        {
            var f = Puncte(new Dictionary<string, object?> { ["puncte"] = p["fereastra"] }, 2);
            (a, b) = (f[0], f[1]);
        }
        // Extmin.X > Extmax.X means an empty model.
        else if (db.Extmin.X <= db.Extmax.X) (a, b) = (new Point2d(db.Extmin.X, db.Extmin.Y), new Point2d(db.Extmax.X, db.Extmax.Y));
        else throw new ArgumentException("modelul e gol: dă `fereastra` = [[x1, y1], [x2, y2]]");
        if (a.X == b.X || a.Y == b.Y) throw new ArgumentException("fereastra din model n-are arie");
        return (new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), 0), new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), 0));
    }

    /// <summary>Milimetri pe unitatea desenului după regula cititorului de planșe (fără unități: 1 mm), cu o notă pentru un desen fără unități.</summary>
    private static double MmPeUnitate(Database db, out string? atentie)
    {
        atentie = db.Insunits == UnitsValue.Undefined ? "Desenul n-are unitățile spuse (INSUNITS): l-am luat în milimetri." : null;
        return PlanseDetalii.MmPeUnitate(db);
    }

    /// <summary>Scara cum se scrie în cartuș: 50 → „1:50”.</summary>
    private static string Scara(double n) => "1:" + Nr(n);

    /// <summary>
    /// O copie a entității, în același spațiu, mutată cu <paramref name="m"/>; întoarce handle-ul ei.
    /// DeepCloneObjects copiază și ce ține entitatea (atributele unui bloc).
    /// </summary>
    private static string CopieCu(Database db, Transaction tr, string handle, Matrix3d m)
    {
        var e = Ent(db, tr, handle);
        var harta = new IdMapping();
        db.DeepCloneObjects(new ObjectIdCollection { e.ObjectId }, e.OwnerId, harta, false);
        var c = (Entity)tr.GetObject(harta[e.ObjectId].Value, OpenMode.ForWrite);
        c.TransformBy(m);
        return c.Handle.ToString();
    }

    /// <summary>Cu `copie`, copiile transformate iau locul lui o.Handles; altfel se transformă entitățile.</summary>
    private static void Transforma(Database db, Transaction tr, Op o, Matrix3d m)
    {
        if (Copie(o.P)) o.Handles = o.Handles.Select(h => CopieCu(db, tr, h, m)).ToList();
        else foreach (string h in o.Handles) Ent(db, tr, h, OpenMode.ForWrite).TransformBy(m);
    }

    // ---------------------------------------------- georeferința

    private static bool EGeoref(string tip) => tip == "georef";

    /// <summary>`georef`: sistemul de coordonate geografic al desenului (CGEOCS), din `cod`.</summary>
    private static void DescrieGeoref(Database db, Transaction tr, Op o)
    {
        string cod = T(o.P, "cod").Trim();
        if (cod.Length == 0) throw new ArgumentException("lipseste `cod` (codul sistemului de coordonate, de ex. cel al Stereo 70)");
        string vechi = "";
        try { vechi = Convert.ToString(AcApp.GetSystemVariable("CGEOCS")) ?? ""; } catch { }
        o.Descriere = $"Sistemul de coordonate geografic al desenului devine „{cod}”" + (vechi.Length > 0 ? $" (era „{vechi}”)" : "");
    }

    /// <summary>
    /// Pune codul în datele de geolocație ale desenului (CGEOCS e doar de citit): le face, legate de
    /// spațiul model, dacă nu sunt. Coordonatele desenului sunt ale rețelei, în unitățile desenului.
    /// </summary>
    private static void AplicaGeoref(Database db, Transaction tr, Op o)
    {
        GeoLocationData g;
        try { g = (GeoLocationData)tr.GetObject(db.GeoDataObject, OpenMode.ForWrite); }
        catch (AcRtEx)
        {   // GeoDataObject throws when the drawing has no geolocation yet
            g = new GeoLocationData { BlockTableRecordId = SymbolUtilityServices.GetBlockModelSpaceId(db) };
            g.PostToDb();
            tr.AddNewlyCreatedDBObject(g, true);
        }
        g.CoordinateSystem = T(o.P, "cod").Trim();
        g.TypeOfCoordinates = TypeOfCoordinates.CoordinateTypeGrid;
        if (db.Insunits != UnitsValue.Undefined) g.HorizontalUnits = db.Insunits;
    }
}
