// Stand-in for AutoCAD's drawing-file I/O, the reading half (Autodesk.AutoCAD.DatabaseServices; AutoCAD itself can't be
// had here): an ASCII DXF file (any extension: real DWG is a closed binary format) into an empty database, handles kept.
using System.Globalization;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

// One DXF record: its (code, value) groups, the first being (0, type).
sealed class Rec(List<(int C, string V)> g)
{
    internal readonly List<(int C, string V)> G = g;
    internal string Tip => G[0].V;
    internal string? S(int c) { foreach (var x in G) if (x.C == c) return x.V; return null; }
    internal string T(int c, string d = "") => S(c) is { } v ? ScriitorDxf.Decod(v) : d;
    internal double D(int c, double d = 0) => S(c) is { } v ? Nr(v) : d;
    internal int I(int c, int d = 0) => S(c) is { } v ? (int)Nr(v) : d;
    internal long H(int c) => S(c) is { } v ? Hx(v) : 0;
    internal double A(int c, double d = 0) => D(c, d * 180 / Math.PI) * Math.PI / 180;
    internal Point3d P(int c) => new(D(c), D(c + 10), D(c + 20));
    internal Point2d P2(int c) => new(D(c), D(c + 10));
    internal Vector3d V(int c, Vector3d d) => S(c) == null ? d : new(D(c), D(c + 10), D(c + 20));
    internal List<double> Toate(int c) => G.Where(x => x.C == c).Select(x => Nr(x.V)).ToList();
    // the points of code c (x), c+10 (y), c+20 (z), in order
    internal List<Point3d> Pcte(int c)
    {
        var l = new List<double[]>();
        foreach (var (k, v) in G)
            if (k == c) l.Add([Nr(v), 0, 0]);
            else if (l.Count > 0 && (k == c + 10 || k == c + 20)) l[l.Count - 1][(k - c) / 10] = Nr(v);
        return l.Select(a => new Point3d(a[0], a[1], a[2])).ToList();
    }
    // the groups of a subclass (after its 100 marker, up to the next one)
    internal Rec Sub(string clasa)
    {
        int a = G.FindIndex(x => x.C == 100 && x.V.Trim() == clasa), b = a < 0 ? -1 : G.FindIndex(a + 1, x => x.C == 100);
        return new Rec(a < 0 ? [G[0]] : [G[0], .. G.GetRange(a + 1, (b < 0 ? G.Count : b) - a - 1)]);
    }
    internal static double Nr(string v) => double.Parse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
    internal static long Hx(string v) => long.Parse(v.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}

// Reads a DXF file: the objects are made first (references by handle linked after), then added to the database in
// file order with their handles; what the file lacks (tables, layer 0, standard styles, model/paper space, layouts)
// comes from a default drawing.
sealed class CititorDxf(Database db)
{
    readonly List<(int C, string V)> g = new();
    int i;
    readonly Dictionary<long, DBObject> dupaH = new();
    readonly List<DBObject> ordine = new();
    readonly Dictionary<DBObject, DBObject> prop = new(Referinta.Instanta);
    readonly List<Action> legaturi = new();
    readonly Dictionary<DBObject, long> reprez = new(Referinta.Instanta); // anonymous block → its dynamic block's handle
    readonly Dictionary<string, string> curente = new(StringComparer.OrdinalIgnoreCase);
    long samanta;
    string tag = "";
    static readonly FieldInfo aprins = typeof(Viewport).GetField("on", BindingFlags.Instance | BindingFlags.NonPublic)!;

    static readonly (string N, Func<Database, ObjectId> Ia, Action<Database, ObjectId> Pune, Func<SymbolTable> Nou)[] tabele =
    [
        ("LTYPE", d => d.LinetypeTableId, (d, x) => d.LinetypeTableId = x, () => new LinetypeTable()),
        ("LAYER", d => d.LayerTableId, (d, x) => d.LayerTableId = x, () => new LayerTable()),
        ("STYLE", d => d.TextStyleTableId, (d, x) => d.TextStyleTableId = x, () => new TextStyleTable()),
        ("DIMSTYLE", d => d.DimStyleTableId, (d, x) => d.DimStyleTableId = x, () => new DimStyleTable()),
        ("BLOCK_RECORD", d => d.BlockTableId, (d, x) => d.BlockTableId = x, () => new BlockTable()),
    ];

    internal void Citeste(string cale)
    {
        try
        {
            // Lines are read as text and taken in code/value pairs, so a binary DXF fails in the
            // integer parse and is reported as a bad DXF file, whereas AutoCAD's DXFIN also reads
            // binary DXF.
            var l = File.ReadAllLines(cale, Encoding.UTF8);
            for (int k = 0; k + 1 < l.Length; k += 2)
            {
                int c = int.Parse(l[k].Trim(), CultureInfo.InvariantCulture);
                g.Add((c, c == 0 ? l[k + 1].Trim() : l[k + 1]));
            }
            if (!g.Contains((0, "SECTION"))) throw new FormatException();
            while (i < g.Count)
            {
                if (g[i] == (0, "SECTION") && i + 1 < g.Count)
                {
                    var n = g[i + 1].V.Trim();
                    i += 2;
                    switch (n)
                    {
                        case "HEADER": Antet(); break;
                        case "TABLES": Tabele(); break;
                        case "BLOCKS": Blocuri(); break;
                        case "ENTITIES": Entitati(null); break;
                        case "OBJECTS": Obiecte(); break;
                    }
                    while (i < g.Count && g[i] != (0, "ENDSEC")) i++;
                }
                i++;
            }
            Leaga();
        }
        catch (System.Exception e) when (e is not Exception)
        {
            throw new Exception(ErrorStatus.BadDxfFile, Path.GetFileName(cale) + ": nu e un fișier DXF ASCII citibil (DWG-ul binar nu se citește): " + e.Message);
        }
    }

    // the record at i: its "0 TYPE" group and the groups up to the next 0
    Rec Urm()
    {
        int k = i + 1;
        while (k < g.Count && g[k].C != 0) k++;
        var r = new Rec(g.GetRange(i, k - i));
        i = k;
        return r;
    }
    bool La(string tip) => i < g.Count && g[i] == (0, tip);
    // a new object: handle kept, added later in this order under owner p
    ObjectId Nou(DBObject o, long h, DBObject? p)
    {
        Handle(o, h);
        ordine.Add(o);
        if (p != null) prop[o] = p;
        return new ObjectId(o);
    }
    void Handle(DBObject o, long h) { o.H = h; if (h > 0) dupaH[h] = o; }
    void Ref(long h, Action<ObjectId> pune) { if (h > 0) legaturi.Add(() => { if (dupaH.TryGetValue(h, out var o)) pune(new ObjectId(o)); }); }

    SymbolTable Tabel(string n, long h = 0)
    {
        var t = tabele.First(x => x.N == n);
        if (t.Ia(db).O is SymbolTable e) return e;
        var nou = t.Nou();
        t.Pune(db, Nou(nou, h, null));
        return nou;
    }
    // a record by name, made (with defaults) when the file lacks it
    ObjectId Cauta(string tabel, string n)
    {
        var t = Tabel(tabel);
        var id = t.Cauta(n);
        if (!id.IsNull) return id;
        SymbolTableRecord r = tabel switch
        {
            "LAYER" => new LayerTableRecord(), "STYLE" => new TextStyleTableRecord(), "LTYPE" => new LinetypeTableRecord(),
            "DIMSTYLE" => new DimStyleTableRecord(), _ => new BlockTableRecord(),
        };
        r.Name = n;
        t.Ids.Add(id = Nou(r, 0, t));
        return id;
    }
    static Color Culoare(Rec r, int implicita)
    {
        if (r.S(420) != null) return Color.DinRgb24(r.I(420));
        return Color.FromColorIndex(ColorMethod.ByAci, (short)Math.Min(Math.Abs(r.I(62, implicita)), 256));
    }

    void Antet()
    {
        while (i < g.Count && g[i].C != 0)
        {
            if (g[i].C != 9) { i++; continue; }
            var n = g[i].V.Trim().TrimStart('$').ToUpperInvariant();
            int k = ++i;
            while (i < g.Count && g[i].C is not (9 or 0)) i++;
            if (i > k) Var(n, new Rec([(9, n), .. g.GetRange(k, i - k)]));
        }
    }
    void Var(string n, Rec r)
    {
        var (c, v) = r.G[1];
        switch (n)
        {
            case "ACADVER" or "DWGCODEPAGE" or "EXTMIN" or "EXTMAX": break;
            case "HANDSEED": samanta = r.H(5); break;
            case "INSUNITS": db.Insunits = (UnitsValue)r.I(70); break;
            case "MEASUREMENT": db.Measurement = (MeasurementValue)r.I(70); break;
            case "LUNITS": db.Lunits = r.I(70); break;
            case "LUPREC": db.Luprec = r.I(70); break;
            case "AUNITS": db.Aunits = r.I(70); break;
            case "AUPREC": db.Auprec = r.I(70); break;
            case "LTSCALE": db.Ltscale = r.D(40); break;
            case "CELTSCALE": db.Celtscale = r.D(40); break;
            case "DIMSCALE": db.Dimscale = r.D(40); break;
            case "TEXTSIZE": db.Textsize = r.D(40); break;
            case "PSLTSCALE": db.Psltscale = r.I(70) != 0; break;
            case "TILEMODE": db.TileMode = r.I(70) != 0; break;
            case "CECOLOR": db.Cecolor = Culoare(r, 256); break;
            case "CLAYER" or "TEXTSTYLE" or "DIMSTYLE" or "CELTYPE" or "CTABLESTYLE" or "CLAYOUT" or "CANNOSCALE": curente[n] = ScriitorDxf.Decod(v); break;
            case "CUSTOMPROPERTYTAG": tag = ScriitorDxf.Decod(v); break;
            case "CUSTOMPROPERTY": db.SummaryInfo.Proprii[tag] = ScriitorDxf.Decod(v); break;
            default:
                if (typeof(DatabaseSummaryInfo).GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) is { PropertyType: var t } p && t == typeof(string))
                    p.SetValue(db.SummaryInfo, ScriitorDxf.Decod(v));
                else db.Variabile[n] = c == 10 ? (object)r.P(10) : Valoare(c, v);
                break;
        }
    }
    // a group's value by its code's DXF type
    static object Valoare(int c, string v) => c switch
    {
        >= 10 and < 60 or >= 110 and < 150 or >= 210 and < 240 or >= 460 and < 470 or >= 1010 and < 1060 => Rec.Nr(v),
        >= 60 and < 80 or >= 170 and < 180 or >= 270 and < 290 or >= 400 and < 410 or >= 1060 and < 1071 => (short)Rec.Nr(v),
        >= 90 and < 100 or >= 370 and < 390 or >= 420 and < 430 or >= 440 and < 460 or 1071 => (int)Rec.Nr(v),
        >= 160 and < 170 => (long)Rec.Nr(v),
        >= 290 and < 300 => Rec.Nr(v) != 0,
        _ => ScriitorDxf.Decod(v),
    };
    static bool EsteHandle(int c) => c is >= 320 and < 370 or >= 390 and < 400 or 480 or 481 or 1005;

    void Tabele()
    {
        while (i < g.Count && !La("ENDSEC"))
        {
            if (!La("TABLE")) { i++; continue; }
            var r = Urm(); var n = r.T(2);
            var t = tabele.Any(x => x.N == n) ? Tabel(n, r.H(5)) : null;
            while (i < g.Count && !La("ENDTAB") && !La("ENDSEC"))
            {
                var x = Urm();
                if (t != null && x.Tip == n && Inregistrare(n, x) is { } rec) t.Ids.Add(Nou(rec, x.H(n == "DIMSTYLE" ? 105 : 5), t));
            }
            i++;
        }
    }
    SymbolTableRecord? Inregistrare(string tabel, Rec r)
    {
        var n = r.T(2);
        if (n.Length == 0) return null;
        switch (tabel)
        {
            // Only the dash lengths (code 49) of a linetype are read; the embedded shapes and text
            // of complex linetypes (codes 74, 75, 340 and their offsets) are dropped, unlike
            // AutoCAD, which keeps them in the record.
            case "LTYPE": return new LinetypeTableRecord { Name = n, AsciiDescription = r.T(3), PatternLength = r.D(40), Liniute = r.Toate(49) };
            case "LAYER":
                int f = r.I(70);
                var x = r.G.FindIndex(y => y.C == 1001 && y.V == "AcAecLayerStandard");
                return new LayerTableRecord
                {
                    Name = n, Color = Culoare(r, 7), IsOff = r.I(62, 7) < 0, IsFrozen = (f & 1) != 0, IsLocked = (f & 4) != 0,
                    IsPlottable = r.I(290, 1) != 0, LineWeight = (LineWeight)r.I(370, -3), LinetypeObjectId = Cauta("LTYPE", r.T(6, "Continuous")),
                    Description = x >= 0 && x + 2 < r.G.Count ? ScriitorDxf.Decod(r.G[x + 2].V) : "",
                    Transparency = r.S(1071) is { } a ? new Transparency((byte)(int)Rec.Nr(a)) : default,
                };
            case "STYLE":
                var s = new TextStyleTableRecord
                {
                    Name = n, IsShapeFile = (r.I(70) & 1) != 0, TextSize = r.D(40), XScale = r.D(41, 1), ObliquingAngle = r.A(50),
                    FileName = r.T(3), BigFontFileName = r.T(4),
                };
                if (r.S(1000) is { } tf) { int fl = r.I(1071); s.Font = new FontDescriptor(ScriitorDxf.Decod(tf), (fl & 0x2000000) != 0, (fl & 0x1000000) != 0, fl >> 8 & 255, fl & 255); }
                return s;
            case "DIMSTYLE":
                var d = new DimStyleTableRecord
                {
                    Name = n, Dimscale = r.D(40, 1), Dimasz = r.D(41, 2.5), Dimexo = r.D(42, 0.625), Dimexe = r.D(44, 1.25), Dimtxt = r.D(140, 2.5),
                    Dimlfac = r.D(144, 1), Dimgap = r.D(147, 0.625), Dimsah = r.I(173) != 0, Dimdec = r.I(271, 2),
                };
                Ref(r.H(340), v => d.Dimtxsty = v);
                Ref(r.H(342), v => d.Dimblk = v);
                return d;
            default:
                var b = new BlockTableRecord { Name = n, Units = (UnitsValue)r.I(70), Dinamic = r.G.Contains((1001, "AcDbDynamicBlockGUID")) };
                Ref(r.H(340), v => b.LayoutId = v);
                if (r.G.Contains((1001, "AcDbBlockRepBTag"))) reprez[b] = r.H(1005);
                return b;
        }
    }

    void Blocuri()
    {
        while (i < g.Count && !La("ENDSEC"))
        {
            var r = Urm();
            if (r.Tip != "BLOCK") continue;
            var b = (BlockTableRecord)Cauta("BLOCK_RECORD", r.T(2, r.T(3))).O!;
            b.Origin = r.P(10); b.PathName = r.T(1); b.Comments = r.T(4);
            Entitati(b);
            if (La("ENDBLK")) Urm();
        }
    }
    // entities up to ENDBLK/ENDSEC, into b (ENTITIES: the space named by owner handle or paper-space flag)
    void Entitati(BlockTableRecord? b)
    {
        while (i < g.Count && !La("ENDBLK") && !La("ENDSEC"))
        {
            var r = Urm();
            var p = b ?? (dupaH.TryGetValue(r.H(330), out var o) && o is BlockTableRecord x ? x
                : (BlockTableRecord)Cauta("BLOCK_RECORD", r.I(67) == 1 ? BlockTableRecord.PaperSpace : BlockTableRecord.ModelSpace).O!);
            if (Entitate(r) is { } e) p.Entitati.Add(Nou(e, r.H(5), p));
        }
    }
    // layer, linetype, colour, lineweight, linetype scale, visibility, transparency
    Entity Comun(Entity e, Rec r)
    {
        e.LayerId = Cauta("LAYER", r.T(8, "0"));
        e.LinetypeId = Cauta("LTYPE", r.T(6, "ByLayer"));
        e.Color = Culoare(r, 256);
        e.LineWeight = (LineWeight)r.I(370, -1);
        e.LinetypeScale = r.D(48, 1);
        e.Visible = r.I(60) == 0;
        if (r.S(440) != null) e.Transparency = new Transparency((byte)r.I(440));
        return e;
    }
    ObjectId Stil(Rec r) => Cauta("STYLE", r.T(7, "Standard"));

    Entity? Entitate(Rec r)
    {
        // Entity types missing from this switch, such as POINT, SOLID, 3DFACE, TRACE, REGION,
        // IMAGE and WIPEOUT, give null and are left out with their handles, unlike AutoCAD, which
        // reads them into the database.
        Entity? e = r.Tip switch
        {
            "LINE" => new Line(r.P(10), r.P(11)),
            "LWPOLYLINE" => Lw(r),
            "POLYLINE" => Poli(r),
            "CIRCLE" => new Circle { Center = r.P(10), Radius = r.D(40) },
            "ARC" => new Arc(r.P(10), r.D(40), r.A(50), r.A(51)),
            "ELLIPSE" => new Ellipse { Center = r.P(10), MajorAxis = r.V(11, Vector3d.XAxis), RadiusRatio = r.D(40, 1), P0 = r.D(41), P1 = r.D(42, 2 * Math.PI) },
            "SPLINE" => new Spline { Degree = r.I(71, 3), Inchis = (r.I(70) & 1) != 0, Noduri = r.Toate(40), Ponderi = r.Toate(41), Control = r.Pcte(10), Fit = r.Pcte(11) },
            "LEADER" => Leader(r),
            "HATCH" => Hasura(r),
            "VIEWPORT" => Vp(r),
            "TEXT" or "ATTDEF" => Text(r, r.Tip == "TEXT" ? new DBText() : new AttributeDefinition()),
            "MTEXT" => MText(r),
            "INSERT" => Insert(r),
            "ACAD_TABLE" => Tabel(r),
            "DIMENSION" => Cota(r),
            "MULTILEADER" or "MLEADER" => MLeader(r),
            _ => null,
        };
        return e == null ? null : Comun(e, r);
    }

    static Polyline Lw(Rec r)
    {
        var p = new Polyline { Closed = (r.I(70) & 1) != 0, Elevation = r.D(38) };
        double w = r.D(43);
        var l = new List<double[]>();
        foreach (var (c, v) in r.G)
        {
            if (c == 10) l.Add([0, 0, 0, w, w]);
            int k = c switch { 10 => 0, 20 => 1, 42 => 2, 40 => 3, 41 => 4, _ => -1 };
            if (k >= 0 && l.Count > 0) l[l.Count - 1][k] = Rec.Nr(v);
        }
        foreach (var a in l) p.V.Add(new Varf { P = new Point2d(a[0], a[1]), B = a[2], W0 = a[3], W1 = a[4] });
        return p;
    }
    // POLYLINE with its VERTEX records up to SEQEND (2D: vertices are objects it owns; 3D: points)
    Curve Poli(Rec r)
    {
        int f = r.I(70);
        var v = new List<Rec>();
        while (La("VERTEX")) v.Add(Urm());
        if (La("SEQEND")) Urm();
        // Only flag 8 is tested, so polygon meshes (flag 16) and polyface meshes (flag 64) come
        // back as a Polyline2d of their vertices, unlike AutoCAD, which reads them as PolygonMesh
        // and PolyFaceMesh.
        if ((f & 8) != 0) return new Polyline3d { Closed = (f & 1) != 0, Puncte = v.Select(x => x.P(10)).ToList() };
        var p = new Polyline2d { Closed = (f & 1) != 0, Elevation = r.D(30) };
        foreach (var x in v)
        {
            int t = x.I(70);
            var vx = new Vertex2d(x.P(10), x.D(42), x.D(40), x.D(41))
            {
                VertexType = (t & 16) != 0 ? Vertex2dType.SplineControlVertex : (t & 8) != 0 ? Vertex2dType.SplineFitVertex
                    : (t & 1) != 0 ? Vertex2dType.CurveFitVertex : Vertex2dType.SimpleVertex,
            };
            Handle(Comun(vx, x), x.H(5));
            p.Varfuri.Add(new ObjectId(vx));
        }
        return p;
    }
    Leader Leader(Rec r)
    {
        var l = new Leader { HasArrowHead = r.I(71, 1) != 0, Varfuri = r.Pcte(10) };
        Ref(r.H(340), x => l.Annotation = x);
        return l;
    }
    // polyline loops (with bulges) and their source curves
    Hatch Hasura(Rec r0)
    {
        var r = r0.Sub("AcDbHatch");
        var h = new Hatch
        {
            PatternName = r.T(2), Associative = r.I(71) != 0, Elevation = r.D(30), Normal = r.V(210, Vector3d.ZAxis),
            PatternType = (HatchPatternType)r.I(76, 1), PatternAngle = r.A(52), PatternScale = r.D(41, 1),
        };
        Cale? c = null; List<ObjectId>? ids = null;
        foreach (var (k, v) in r.G.SkipWhile(x => x.C != 91).Skip(1).TakeWhile(x => x.C != 75))
            switch (k)
            {
                case 92:
                    c = new Cale { Inchisa = true }; ids = new();
                    h.Bucle.Add(new Bucla((HatchLoopTypes)(int)Rec.Nr(v), c, ids));
                    break;
                case 10 when c != null: c.Adauga(new Point3d(Rec.Nr(v), 0, h.Elevation)); break;
                case 20 when c is { P.Count: > 0 }: c.P[c.P.Count - 1] = new Point3d(c.P[c.P.Count - 1].X, Rec.Nr(v), h.Elevation); break;
                case 42 when c is { B.Count: > 0 }: c.B[c.B.Count - 1] = Rec.Nr(v); break;
                case 330 when ids != null: var l = ids; Ref(Rec.Hx(v), x => l.Add(x)); break;
            }
        return h;
    }
    Viewport Vp(Rec r)
    {
        var v = new Viewport
        {
            CenterPoint = r.P(10), Width = r.D(40), Height = r.D(41), ViewCenter = r.P2(12), ViewHeight = r.D(45),
            ViewDirection = r.V(16, Vector3d.ZAxis), ViewTarget = r.P(17), Locked = (r.I(90) & 16384) != 0,
        };
        aprins.SetValue(v, r.I(68) > 0);
        return v;
    }
    DBText Text(Rec r, DBText t)
    {
        t.Position = r.P(10); t.Height = r.D(40); t.TextString = r.T(1); t.Rotation = r.A(50); t.WidthFactor = r.D(41, 1);
        t.Oblique = r.A(51); t.TextStyleId = Stil(r); t.HorizontalMode = (TextHorizontalMode)r.I(72);
        t.VerticalMode = (TextVerticalMode)r.I(t is AttributeDefinition or AttributeReference ? 74 : 73);
        t.AlignmentPoint = r.S(11) != null ? r.P(11) : t.Position;
        int f = r.I(70);
        if (t is AttributeDefinition d) { d.Tag = r.T(2); d.Prompt = r.T(3); d.Invisible = (f & 1) != 0; d.Constant = (f & 2) != 0; }
        if (t is AttributeReference a) { a.Tag = r.T(2); a.Invisible = (f & 1) != 0; }
        return t;
    }
    MText MText(Rec r) => new()
    {
        Location = r.P(10), TextHeight = r.D(40), Width = r.D(41), Attachment = (AttachmentPoint)r.I(71, 1), TextStyleId = Stil(r),
        Contents = string.Concat(r.G.Where(x => x.C == 3).Select(x => ScriitorDxf.Decod(x.V))) + r.T(1),
        Rotation = r.S(11) != null ? Math.Atan2(r.D(21), r.D(11)) : r.D(50),
    };
    // INSERT with its ATTRIB records up to SEQEND (attributes are objects it owns)
    BlockReference Insert(Rec r)
    {
        var b = new BlockReference(r.P(10), Cauta("BLOCK_RECORD", r.T(2)))
        { ScaleFactors = new Scale3d(r.D(41, 1), r.D(42, 1), r.D(43, 1)), Rotation = r.A(50) };
        if (r.I(66) != 1) return b;
        while (La("ATTRIB"))
        {
            var x = Urm();
            var a = Text(x, new AttributeReference());
            Handle(Comun(a, x), x.H(5));
            b.Atribute.Add(new ObjectId(a));
        }
        if (La("SEQEND")) Urm();
        return b;
    }
    /// <summary>
    /// Only position, block, rotation, style, row heights, column widths, cell text heights, cell
    /// texts and merged ranges are taken; cell styles, formats, borders and other cell content are
    /// not read, unlike AutoCAD, which keeps them in the Table.
    /// </summary>
    Table Tabel(Rec r0)
    {
        var t = new Table { Position = r0.P(10) };
        if (r0.S(2) is { } n) t.BlockTableRecord = Cauta("BLOCK_RECORD", ScriitorDxf.Decod(n));
        var r = r0.Sub("AcDbTable");
        t.Rotation = Math.Atan2(r.D(21), r.D(11, 1));
        Ref(r.H(342), x => t.TableStyle = x);
        t.Inaltimi = r.Toate(141); t.Latimi = r.Toate(142);
        int nc = Math.Max(1, t.Latimi.Count), k = -1, cs = 1, rs = 1;
        // Cells are numbered row by row, so with 3 columns, k = 4 is row 1, column 1; a span of 2
        // columns there is stored as (1, 1, 1, 2).
        void Uneste() { if (k >= 0 && (cs > 1 || rs > 1)) t.Unite.Add((k / nc, k % nc, k / nc + rs - 1, k % nc + cs - 1)); }
        foreach (var (c, v) in r.G)
            switch (c)
            {
                case 171: Uneste(); k++; cs = rs = 1; break;
                case 175 when k >= 0: cs = (int)Rec.Nr(v); break;
                case 176 when k >= 0: rs = (int)Rec.Nr(v); break;
                case 140 when k >= 0: t.InaltimiText[(k / nc, k % nc)] = Rec.Nr(v); break;
                case 1 when k >= 0: t.Texte[(k / nc, k % nc)] = ScriitorDxf.Decod(v); break;
            }
        Uneste();
        return t;
    }
    Dimension Cota(Rec r)
    {
        Point3d p1 = r.P(13), p2 = r.P(14), pl = r.P(10);
        // Only dimension type 1 becomes an AlignedDimension; angular, diameter, radius, ordinate
        // and 3-point angular dimensions (types 2 to 6) all come back as a RotatedDimension,
        // unlike AutoCAD, which builds the matching dimension class for each type.
        Dimension d = (r.I(70) & 7) == 1
            ? new AlignedDimension { XLine1Point = p1, XLine2Point = p2, DimLinePoint = pl }
            : new RotatedDimension { Rotation = r.A(50), XLine1Point = p1, XLine2Point = p2, DimLinePoint = pl };
        d.DimensionText = r.T(1); d.TextPosition = r.P(11);
        if (r.T(3) is { Length: > 0 } s) d.DimensionStyle = Cauta("DIMSTYLE", s);
        return d;
    }
    // the reduced MULTILEADER the writer makes: context (text or block), leader lines, block attribute values
    MLeader MLeader(Rec r0)
    {
        var r = r0.Sub("AcDbMLeader");
        var m = new MLeader { ContentType = (ContentType)r.I(170, 2) };
        MText? t = null; List<Point3d>? linie = null; bool ctx = false; long def = 0; double h = 0;
        for (int j = 1; j < r.G.Count; j++)
        {
            var (c, v) = r.G[j];
            double X(int k) => j + k < r.G.Count ? Rec.Nr(r.G[j + k].V) : 0;
            switch (c)
            {
                case 300: ctx = true; break;
                case 301: ctx = false; break;
                case 304 when ctx && v.Trim() == "LEADER_LINE{": linie = new(); break;
                case 305 when linie != null: m.Linii.Add(linie.ToArray()); linie = null; break;
                case 10 when linie != null: linie.Add(new Point3d(Rec.Nr(v), X(1), X(2))); break;
                case 304 when ctx: (t ??= new MText()).Contents = ScriitorDxf.Decod(v); break;
                case 12 when ctx: (t ??= new MText()).Location = new Point3d(Rec.Nr(v), X(1), X(2)); break;
                case 42 when ctx && t != null: t.Rotation = Rec.Nr(v); break;
                case 43 when ctx && t != null: t.Width = Rec.Nr(v); break;
                case 340 when ctx && t != null: var tt = t; Ref(Rec.Hx(v), x => tt.TextStyleId = x); break;
                case 40 when ctx: m.Scale = Rec.Nr(v); break;
                case 41 when ctx: h = Rec.Nr(v); break;
                case 341 when ctx: Ref(Rec.Hx(v), x => m.BlockContentId = x); break;
                case 15 when ctx: m.BlockPosition = new Point3d(Rec.Nr(v), X(1), X(2)); break;
                case 330 when !ctx: def = Rec.Hx(v); break;
                case 302 when !ctx && def > 0: var dv = ScriitorDxf.Decod(v); Ref(def, x => m.ValoriBloc[x] = dv); def = 0; break;
            }
        }
        m.MText = t;
        m.TextHeight = h;
        return m;
    }

    void Obiecte()
    {
        while (i < g.Count && !La("ENDSEC"))
        {
            var r = Urm();
            // Object types missing from this switch, such as GROUP, IMAGEDEF, SCALE, MATERIAL and
            // VISUALSTYLE, give null and are dropped, so a dictionary entry that points to one of
            // them finds no handle and is left out; AutoCAD reads them, and turns MLEADERSTYLE and
            // TABLESTYLE into MLeaderStyle and TableStyle objects with their settings.
            DBObject? o = r.Tip switch
            {
                "DICTIONARY" or "ACDBDICTIONARYWDFLT" => Dictionar(r),
                "XRECORD" => Xrec(r),
                "MLEADERSTYLE" or "TABLESTYLE" => new Xrecord(), // the stand-in's styles are plain named entries
                "LAYOUT" => Plot(r, new Layout((r.Sub("AcDbPlotSettings").I(70) & 1024) != 0)),
                "PLOTSETTINGS" => Plot(r, new PlotSettings((r.I(70) & 1024) != 0)),
                "GEODATA" => Geo(r),
                _ => null,
            };
            if (o == null) continue;
            Nou(o, r.H(5), o is GeoLocationData && dupaH.TryGetValue(r.H(330), out var spatiu) ? spatiu : null);
            if (db.NamedObjectsDictionaryId.IsNull && o is DBDictionary) db.NamedObjectsDictionaryId = new ObjectId(o); // the first is the root
        }
    }
    // entries: key (3) and object (350/360), which it owns
    DBDictionary Dictionar(Rec r)
    {
        var d = new DBDictionary(); string? k = null;
        foreach (var (c, v) in r.G)
            if (c == 3) k = ScriitorDxf.Decod(v);
            else if (c is 350 or 360 && k != null) { var key = k; Ref(Rec.Hx(v), x => { d.Intrari.Add((key, x)); prop[x.O!] = d; }); }
        return d;
    }
    // the drawing's geolocation, owned by model space
    GeoLocationData Geo(Rec r)
    {
        var s = r.Sub("AcDbGeoData");
        var geo = new GeoLocationData { TypeOfCoordinates = (TypeOfCoordinates)s.I(70), HorizontalUnits = (UnitsValue)s.I(91), CoordinateSystem = s.T(303) };
        Ref(r.H(330), x => geo.BlockTableRecordId = x);
        return geo;
    }
    Xrecord Xrec(Rec r0)
    {
        var r = r0.Sub("AcDbXrecord"); var l = new List<TypedValue>();
        for (int j = r.G.Count > 1 && r.G[1].C == 280 ? 2 : 1; j < r.G.Count; j++)
        {
            var (c, v) = r.G[j];
            object val = Valoare(c, v);
            if (c is >= 10 and < 19 && j + 1 < r.G.Count && r.G[j + 1].C == c + 10)
            {
                bool z = j + 2 < r.G.Count && r.G[j + 2].C == c + 20;
                val = new Point3d(Rec.Nr(v), Rec.Nr(r.G[j + 1].V), z ? Rec.Nr(r.G[j + 2].V) : 0);
                j += z ? 2 : 1;
            }
            int k = l.Count;
            l.Add(new TypedValue(c, EsteHandle(c) ? ObjectId.Null : val));
            if (EsteHandle(c)) Ref(Rec.Hx(v), x => l[k] = new TypedValue(c, x));
        }
        var x = new Xrecord();
        legaturi.Add(() => x.Data = l.Count == 0 ? null : new ResultBuffer(l.ToArray()));
        return x;
    }
    PlotSettings Plot(Rec r, PlotSettings p)
    {
        var s = r.Sub("AcDbPlotSettings");
        int f = s.I(70, (p.Centrat ? 4 : 0) | (p.ScaraStandard ? 16 : 0));
        p.Dispozitiv = s.T(2, p.Dispozitiv); p.Hartie = s.T(4, p.Hartie);
        p.Dimensiune = new Point2d(s.D(44, p.Dimensiune.X), s.D(45, p.Dimensiune.Y));
        p.Unitati = (PlotPaperUnit)s.I(72, (int)p.Unitati); p.Rotatie = (PlotRotation)s.I(73, (int)p.Rotatie);
        p.Tip = (PlotType)s.I(74, (int)p.Tip); p.TipScara = (StdScaleType)s.I(75, (int)p.TipScara);
        p.Centrat = (f & 4) != 0; p.ScaraStandard = (f & 16) != 0;
        if (p is Layout l)
        {
            var a = r.Sub("AcDbLayout");
            l.LayoutName = a.T(1); l.TabOrder = a.I(71);
            Ref(a.H(330), x => l.BlockTableRecordId = x);
        }
        return p;
    }

    void Leaga()
    {
        foreach (var a in legaturi) a();
        foreach (var o in ordine)
            if (o is BlockReference { BlockTableRecord.O: { } b } r && reprez.TryGetValue(b, out var h) && dupaH.TryGetValue(h, out var d)) r.Dinamic = new ObjectId(d);
        foreach (var t in tabele) Tabel(t.N);
        if (db.NamedObjectsDictionaryId.IsNull) db.NamedObjectsDictionaryId = Nou(new DBDictionary(), 0, null);
        foreach (var o in ordine) db.Adauga(o, prop.TryGetValue(o, out var p) ? new ObjectId(p) : default);
        db.Seed = Math.Max(db.Seed, samanta);
        // what the file lacks comes from a default drawing
        var imp = new Database(true, true);
        var k = new Clonare(imp, db, DuplicateRecordCloning.Ignore);
        foreach (var t in tabele)
            if (t.N != "DIMSTYLE" || !((SymbolTable)t.Ia(db).O!).Any())
                foreach (var id in (SymbolTable)t.Ia(imp).O!) k.Id(id);
        foreach (var e in (DBDictionary)imp.NamedObjectsDictionaryId.O!) k.Id(e.Value);
        foreach (var e in (DBDictionary)imp.LayoutDictionaryId.O!)
            if (k.Id(((Layout)e.Value.O!).BlockTableRecordId).O is BlockTableRecord { LayoutId.IsNull: true } b) b.LayoutId = k.Id(e.Value);
        ObjectId Din(Func<Database, ObjectId> t, string v, string n) =>
            db.Cauta(t, curente.TryGetValue(v, out var x) ? x : n) is { IsNull: false } id ? id : db.Cauta(t, n);
        db.ModelSpaceId = db.Cauta(d => d.BlockTableId, BlockTableRecord.ModelSpace);
        db.PaperSpaceId = db.Cauta(d => d.BlockTableId, BlockTableRecord.PaperSpace);
        var cont = db.Cauta(d => d.LinetypeTableId, "Continuous");
        foreach (var id in (LayerTable)db.LayerTableId.O!) if (id.O is LayerTableRecord { LinetypeObjectId.IsNull: true } l) l.LinetypeObjectId = cont;
        db.Clayer = Din(d => d.LayerTableId, "CLAYER", "0");
        db.Textstyle = Din(d => d.TextStyleTableId, "TEXTSTYLE", "Standard");
        db.Celtype = Din(d => d.LinetypeTableId, "CELTYPE", "ByLayer");
        db.Dimstyle = Din(d => d.DimStyleTableId, "DIMSTYLE", "ISO-25") is { IsNull: false } ds ? ds : ((DimStyleTable)db.DimStyleTableId.O!).FirstOrDefault();
        if (!db.Variabile.ContainsKey("DIMTXT") && db.Dimstyle.O is DimStyleTableRecord dr) { var x = db.Dimscale; db.SetDimstyleData(dr); db.Dimscale = x; }
        var st = (DBDictionary)db.TableStyleDictionaryId.O!;
        var tn = curente.TryGetValue("CTABLESTYLE", out var n) ? n : "Standard";
        db.Tablestyle = st.Contains(tn) ? st.GetAt(tn) : st.FirstOrDefault().Value;
        var lay = (DBDictionary)db.LayoutDictionaryId.O!;
        if (!db.TileMode)
            db.CurrentSpaceId = curente.TryGetValue("CLAYOUT", out var cl) && lay.Contains(cl) ? ((Layout)lay.GetAt(cl).O!).BlockTableRecordId : db.PaperSpaceId;
        // The annotation scale is set only when the name has the form "a:b" with both parts
        // numeric, for example "1:50"; any other CANNOSCALE name leaves the database's scale as it
        // was.
        if (curente.TryGetValue("CANNOSCALE", out var sc))
        {
            var p = sc.Split(':');
            if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _) && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                db.Cannoscale = new AnnotationScale(sc);
        }
    }
}
