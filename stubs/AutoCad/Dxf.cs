// Stand-in for AutoCAD's drawing-file I/O (Autodesk.AutoCAD.DatabaseServices; AutoCAD itself can't be had here).
// Real DWG is a closed binary format: every drawing file (.dwg, .dwt, .dxf) is read and written as ASCII DXF
// (AC1032 layout: HEADER, TABLES, BLOCKS, ENTITIES, OBJECTS), whatever its extension. Also cloning between
// databases (Insert, WblockCloneObjects) and the standard linetypes of acad.lin/acadiso.lin. The reader is in Dxf2.cs.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public partial class Database
{
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
    {
        // Only ASCII DXF text is parsed here, whatever the extension, and mode, allowCPConversion
        // and password are ignored, whereas AutoCAD's ReadDwgFile reads the binary DWG format.
        DxfIn(fileName, null);
        Filename = Path.GetFullPath(fileName);
    }
    // the file is read whole at once: nothing stays open
    public void CloseInput(bool closeFile) { }
    /// <summary>
    /// A .dwg name still gets ASCII DXF text with 16 decimals, and version is not honoured, whereas
    /// AutoCAD's SaveAs writes binary DWG in the release asked for.
    /// </summary>
    public void SaveAs(string fileName, DwgVersion version) { DxfOut(fileName, 16, version); Filename = Path.GetFullPath(fileName); }
    /// <summary>
    /// dwgVer is ignored and the header always says AC1032, whereas AutoCAD's DxfOut writes the
    /// release asked for.
    /// </summary>
    public void DxfOut(string fileName, int precision, DwgVersion dwgVer) => new ScriitorDxf(this, precision).Scrie(fileName);
    // into an empty database (new Database(false, true))
    public void DxfIn(string fileName, string? logFilename = null)
    {
        if (!File.Exists(fileName)) throw new Exception(ErrorStatus.FileNotFound, fileName);
        // logFilename is ignored in this stub.
        new CititorDxf(this).Citeste(fileName);
    }

    // a block named blockName (redefined if it exists) holding copies of src's model space and what it needs
    public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
    {
        var bt = (BlockTable)BlockTableId.O!;
        var id = bt.Cauta(blockName);
        if (id.IsNull)
            id = bt.Add(new BlockTableRecord
            {
                Name = blockName, Units = dataBase.Insunits,
                Origin = dataBase.Variabile.TryGetValue("INSBASE", out var b) && b is Point3d p ? p : default,
            });
        else foreach (var e in (BlockTableRecord)id.O!) e.O!.Erase();
        var k = new Clonare(dataBase, this, DuplicateRecordCloning.Ignore);
        k.Harta[dataBase.ModelSpaceId.O!] = id;
        foreach (var e in (BlockTableRecord)dataBase.ModelSpaceId.O!) k.Id(e);
        return id;
    }

    // deep copies of identifiers (this database's) into the owner's database, under that owner
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mappingObject, DuplicateRecordCloning drc, bool deferXlation)
    {
        // deferXlation is ignored and every id is translated at once, whereas AutoCAD leaves the
        // translation pending when it is true.
        var k = new Clonare(this, id.Database ?? throw new Exception(ErrorStatus.NotInDatabase), drc, identifiers);
        foreach (var s in identifiers) if (s.O?.Proprietar.O is { } p && !k.Harta.ContainsKey(p)) k.Harta[p] = id;
        foreach (var s in identifiers) mappingObject.Perechi[s] = k.Id(s);
    }

    // copies in this database, under the same owner: only the objects given and what they own are copied
    public void DeepCloneObjects(ObjectIdCollection objectIds, ObjectId owner, IdMapping idMap, bool deferXlation)
    {
        // As in WblockCloneObjects, deferXlation is ignored and ids are translated at once, unlike
        // AutoCAD when it is true.
        var k = new Clonare(this, this, DuplicateRecordCloning.Ignore, objectIds);
        foreach (var s in objectIds) if (s.O?.Proprietar is { O: { } p } pi && pi != owner) k.Harta[p] = owner;
        foreach (var s in objectIds) idMap.Perechi[s] = k.Id(s);
    }

    // standard linetypes of acad.lin (inches); acadiso.lin has them ×25.4; "2" = half size, "X2" = double
    static readonly Dictionary<string, (string Titlu, string Desen, double[] Model)> tipuriLinie = new()
    {
        ["BORDER"] = ("Border", "__ __ . __ __ . __ __ . __ __ . __ __ .", [.5, -.25, .5, -.25, 0, -.25]),
        ["CENTER"] = ("Center", "____ _ ____ _ ____ _ ____ _ ____ _ ____", [1.25, -.25, .25, -.25]),
        ["DASHDOT"] = ("Dash dot", "__ . __ . __ . __ . __ . __ . __ . __", [.5, -.25, 0, -.25]),
        ["DASHED"] = ("Dashed", "__ __ __ __ __ __ __ __ __ __ __ __ __ _", [.5, -.25]),
        ["DIVIDE"] = ("Divide", "____ . . ____ . . ____ . . ____ . . ____", [.5, -.25, 0, -.25, 0, -.25]),
        ["DOT"] = ("Dot", ". . . . . . . . . . . . . . . . . . . . . . . .", [0, -.25]),
        ["HIDDEN"] = ("Hidden", "__ __ __ __ __ __ __ __ __ __ __ __ __ __", [.25, -.125]),
        ["PHANTOM"] = ("Phantom", "______  __  __  ______  __  __  ______", [1.25, -.25, .25, -.25, .25, -.25]),
    };

    public void LoadLineTypeFile(string ltName, string fileName)
    {
        // No file is opened and only the names acad.lin and acadiso.lin are accepted, whereas
        // AutoCAD reads the named .lin file from disk or its support path, so any other linetype
        // file throws here.
        var f = (fileName ?? "").Split('/', '\\').Last().ToLowerInvariant();
        if (f is not ("acad.lin" or "acadiso.lin")) throw new Exception(ErrorStatus.FileNotFound, fileName);
        var n = (ltName ?? "").Trim().ToUpperInvariant();
        var (baza, sc, suf) = n.EndsWith("X2") ? (n.Substring(0, n.Length - 2), 2.0, " (2x)") : n.EndsWith("2") ? (n.Substring(0, n.Length - 1), 0.5, " (.5x)") : (n, 1.0, "");
        // Only the eight families in tipuriLinie and their 2 and X2 variants exist here; other
        // linetypes that acad.lin defines, such as the ISO and complex ones, throw InvalidInput.
        if (!tipuriLinie.TryGetValue(baza, out var t)) throw new Exception(ErrorStatus.InvalidInput, "tipul de linie " + ltName + " nu e în " + f);
        var lt = (LinetypeTable)LinetypeTableId.O!;
        if (lt.Has(n)) throw new Exception(ErrorStatus.DuplicateKey, n);
        if (f == "acadiso.lin") sc *= 25.4;
        var r = new LinetypeTableRecord { Name = n, AsciiDescription = t.Titlu + suf + " " + t.Desen, Liniute = t.Model.Select(x => x * sc).ToList() };
        r.PatternLength = r.Liniute.Sum(Math.Abs);
        lt.Add(r);
    }
}

// Deep copies of one database's objects into another: Clone(), then every ObjectId inside is mapped. Owned objects
// come along; named records (symbol records, dictionary entries) are found by name in the target (Ignore) or copied
// there when missing; a primary record overwrites its same-named one under Replace.
sealed class Clonare(Database din, Database spre, DuplicateRecordCloning drc, IEnumerable<ObjectId>? primare = null)
{
    internal readonly Dictionary<DBObject, ObjectId> Harta = new(Referinta.Instanta);
    readonly HashSet<DBObject> noi = new(Referinta.Instanta); // copies whose containers are mapped, not appended to
    readonly HashSet<ObjectId> prim = new(primare ?? []);

    internal ObjectId Id(ObjectId s)
    {
        var o = s.O;
        if (o == null) return s;
        if (o.Db == null) { Campuri(o); return s; } // a copy's own child, not added yet (vertices, attributes)
        if (o.Db != din) return s;
        if (Harta.TryGetValue(o, out var r)) return r;
        if (din == spre && !prim.Contains(s) && !(o.Proprietar.O is { } po0 && Harta.ContainsKey(po0))) return s; // a deep clone keeps outside references
        if (o is SymbolTable || s == din.NamedObjectsDictionaryId)
            return Harta[o] = o switch
            {
                BlockTable => spre.BlockTableId, LayerTable => spre.LayerTableId, LinetypeTable => spre.LinetypeTableId,
                TextStyleTable => spre.TextStyleTableId, DimStyleTable => spre.DimStyleTableId, _ => spre.NamedObjectsDictionaryId,
            };
        var p = Id(o.Proprietar);
        if (Harta.TryGetValue(o, out r)) return r; // came along with its owner
        string? nume = o is SymbolTableRecord sr ? sr.Name : (o.Proprietar.O as DBDictionary)?.Intrari.FirstOrDefault(e => e.Id == s).Cheie;
        var ex = nume == null || p.O == null || noi.Contains(p.O) ? default : p.O switch { SymbolTable t => t.Cauta(nume), DBDictionary d when d.Contains(nume) => d.GetAt(nume), _ => default };
        bool inloc = !ex.IsNull && drc == DuplicateRecordCloning.Replace && prim.Contains(s) && o is not BlockTableRecord { IsLayout: true };
        if (!ex.IsNull && !inloc) return Harta[o] = ex;
        var c = (DBObject)o.Clone();
        if (inloc)
        {   // the existing record takes the copy's data; a block's old entities go
            var e = ex.O!;
            e.Scrie();
            if (e is BlockTableRecord b) foreach (var x in b) x.O!.Erase();
            for (var t = c.GetType(); t != typeof(DBObject); t = t.BaseType!) Instantanee.Copiaza(c, e, t);
            c = e;
        }
        var id = inloc ? ex : new ObjectId(c);
        Harta[o] = id;
        noi.Add(c);
        Campuri(c);
        if (inloc) return id;
        spre.Adauga(c, p);
        if (p.O is { } po && !noi.Contains(po))
        {
            po.Scrie();
            switch (po)
            {
                case SymbolTable t: t.Ids.Add(id); break;
                case DBDictionary d when nume != null: d.Intrari.Add((nume, id)); break;
                case BlockTableRecord b when c is Entity: b.Entitati.Add(id); break;
            }
        }
        return id;
    }

    static readonly ConcurrentDictionary<Type, bool> cuId = new();
    // whether a value of type t may hold an ObjectId
    static bool AreId(Type t) => cuId.GetOrAdd(t, t => t == typeof(ObjectId) || t == typeof(object) || t == typeof(Bucla)
        || typeof(DBObject).IsAssignableFrom(t) || t.IsArray && AreId(t.GetElementType()!)
        || t.IsGenericType && t.GetGenericArguments().Any(AreId)
        || t.IsValueType && !t.IsPrimitive && !t.IsEnum && Instantanee.Campuri(t).Any(f => AreId(f.FieldType)));

    object? M(object? v)
    {
        switch (v)
        {
            case ObjectId i: return Id(i);
            case DBObject { Db: null } o: Campuri(o); return o;
            case Bucla b: return new Bucla(b.Tip, b.Drum, b.Ids.Select(Id).ToList());
            case IList l: for (int i = 0; i < l.Count; i++) l[i] = M(l[i]); return l;
            case IDictionary d:
                var e = d.Cast<DictionaryEntry>().ToList();
                d.Clear();
                foreach (var x in e) d[M(x.Key)!] = M(x.Value);
                return d;
            case ValueType when AreId(v.GetType()):
                foreach (var f in Instantanee.Campuri(v.GetType())) if (AreId(f.FieldType)) f.SetValue(v, M(f.GetValue(v)));
                return v;
            default: return v;
        }
    }
    void Campuri(DBObject o)
    {
        foreach (var f in Instantanee.Campuri(o.GetType()))
            if (f.DeclaringType != typeof(DBObject) && AreId(f.FieldType)) f.SetValue(o, M(f.GetValue(o)));
    }
}

// Writes a database as ASCII DXF.
sealed class ScriitorDxf(Database db, int prec)
{
    readonly StringBuilder s = new();
    readonly string fmt = "0." + new string('#', Math.Max(0, Math.Min(prec, 16)));
    readonly HashSet<DBObject> scrise = new(Referinta.Instanta);
    long extra = db.Seed; // handles of records that are no database objects (APPID, BLOCK/ENDBLK, SEQEND, 3D vertices)
    string Nou() => (extra++).ToString("X");

    void G(int c, string v) => s.Append(c.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n").Append(v).Append("\r\n");
    void T(int c, string? v) => G(c, Cod(v ?? ""));
    void N(int c, double v) => G(c, v.ToString(fmt, CultureInfo.InvariantCulture));
    void I(int c, long v) => G(c, v.ToString(CultureInfo.InvariantCulture));
    void P(int c, Point3d p) { N(c, p.X); N(c + 10, p.Y); N(c + 20, p.Z); }
    void P(int c, Point2d p) { N(c, p.X); N(c + 10, p.Y); }
    void V(int c, Vector3d v) { N(c, v.X); N(c + 10, v.Y); N(c + 20, v.Z); }
    void H(int c, ObjectId id) => G(c, (id.O?.H ?? 0).ToString("X"));
    void A(int c, double rad) => N(c, rad * 180 / Math.PI);
    static string Nume(ObjectId id, string d = "") => (id.O as SymbolTableRecord)?.Name ?? d;

    // control characters as ^X, a caret as "^ " (DXF's caret encoding)
    internal static string Cod(string v)
    {
        if (!v.Any(ch => ch < 32 || ch == '^')) return v;
        var b = new StringBuilder();
        foreach (var ch in v) b.Append(ch == '^' ? "^ " : ch < 32 ? "^" + (char)(ch + 64) : ch.ToString());
        return b.ToString();
    }
    internal static string Decod(string v)
    {
        if (v.IndexOf('^') < 0) return v;
        var b = new StringBuilder();
        for (int i = 0; i < v.Length; i++) b.Append(v[i] == '^' && i + 1 < v.Length ? (v[++i] == ' ' ? '^' : (char)(v[i] - 64)) : v[i]);
        return b.ToString();
    }

    internal void Scrie(string cale)
    {
        // Only the LTYPE, LAYER, STYLE, APPID, DIMSTYLE and BLOCK_RECORD tables are written, with
        // no VPORT, VIEW or UCS table and no CLASSES section, whereas AutoCAD's DXF output
        // includes them.
        Sectiune("TABLES", Tabele);
        Sectiune("BLOCKS", Blocuri);
        Sectiune("ENTITIES", () => { Entitati(db.ModelSpaceId); Entitati(db.PaperSpaceId); });
        Sectiune("OBJECTS", () =>
        {
            Obiect(db.NamedObjectsDictionaryId.O!);
            if (db.Geo is { } geo) Obiect(geo);
        });
        G(0, "EOF");
        var corp = s.ToString();
        s.Clear();
        Sectiune("HEADER", Antet);
        File.WriteAllText(cale, s + corp, new UTF8Encoding(false));
    }
    void Sectiune(string n, Action a) { G(0, "SECTION"); G(2, n); a(); G(0, "ENDSEC"); }

    readonly HashSet<string> vars = new();
    void Var(string n, int c, object? v) { if (vars.Add(n)) { G(9, "$" + n); Val(c, v); } }
    void Val(int c, object? v)
    {
        switch (v)
        {
            case Point3d p: P(c, p); break;
            case Point2d p: P(c, p); break;
            case ObjectId id: H(c, id); break;
            case double or float: N(c, Convert.ToDouble(v)); break;
            case bool b: I(c, b ? 1 : 0); break;
            case string or null: T(c, (string?)v); break;
            case IConvertible: I(c, Convert.ToInt64(v)); break;
            default: T(c, v.ToString()); break;
        }
    }

    void Antet()
    {
        Var("ACADVER", 1, "AC1032"); Var("DWGCODEPAGE", 3, "ANSI_1252"); Var("HANDSEED", 5, extra.ToString("X"));
        Var("INSUNITS", 70, (int)db.Insunits); Var("MEASUREMENT", 70, (int)db.Measurement);
        Var("LUNITS", 70, db.Lunits); Var("LUPREC", 70, db.Luprec); Var("AUNITS", 70, db.Aunits); Var("AUPREC", 70, db.Auprec);
        Var("EXTMIN", 10, db.Extmin); Var("EXTMAX", 10, db.Extmax);
        Var("CLAYER", 8, Nume(db.Clayer, "0")); Var("TEXTSTYLE", 7, Nume(db.Textstyle, "Standard"));
        Var("DIMSTYLE", 2, Nume(db.Dimstyle)); Var("CELTYPE", 6, Nume(db.Celtype, "ByLayer"));
        G(9, "$CECOLOR"); Culoare(db.Cecolor, false);
        Var("LTSCALE", 40, db.Ltscale); Var("PSLTSCALE", 70, db.Psltscale); Var("CELTSCALE", 40, db.Celtscale);
        Var("DIMSCALE", 40, db.Dimscale); Var("TEXTSIZE", 40, db.Textsize); Var("TILEMODE", 70, db.TileMode);
        Var("CANNOSCALE", 2, db.Cannoscale.Name);
        Var("CLAYOUT", 1, ((db.CurrentSpaceId.O as BlockTableRecord)?.LayoutId.O as Layout)?.LayoutName ?? "Model");
        if (db.Tablestyle.O is { Proprietar.O: DBDictionary d } ts) Var("CTABLESTYLE", 2, d.Intrari.FirstOrDefault(e => e.Id.O == ts).Cheie);
        // summary info (title, author, …) and custom properties
        var si = db.SummaryInfo;
        foreach (var p in typeof(DatabaseSummaryInfo).GetProperties().Where(p => p.PropertyType == typeof(string)))
            Var(p.Name.ToUpperInvariant(), 1, p.GetValue(si));
        foreach (DictionaryEntry e in si.Proprii) { Var("CUSTOMPROPERTYTAG", 1, e.Key.ToString()); Var("CUSTOMPROPERTY", 1, e.Value?.ToString()); }
        // the other per-drawing variables (CGEOCS, GEOMAPMODE, ANGBASE, …)
        foreach (var kv in db.Variabile)
            Var(kv.Key.ToUpperInvariant(), kv.Value switch { string => 1, double => 40, Point3d => 10, bool => 290, short or byte => 70, _ => 90 }, kv.Value);
    }
    void Culoare(Color c, bool stins)
    {
        I(62, c.IsByLayer ? 256 : stins ? -c.ColorIndex : c.ColorIndex);
        if (c.IsByColor) I(420, c.Rgb24);
    }

    void Tabele()
    {
        Tabel("LTYPE", db.LinetypeTableId, o =>
        {
            var r = (LinetypeTableRecord)o;
            T(100, "AcDbLinetypeTableRecord"); T(2, r.Name); I(70, 0); T(3, r.AsciiDescription); I(72, 65);
            I(73, r.Liniute.Count); N(40, r.PatternLength);
            foreach (var d in r.Liniute) { N(49, d); I(74, 0); }
        });
        Tabel("LAYER", db.LayerTableId, o =>
        {
            var r = (LayerTableRecord)o;
            T(100, "AcDbLayerTableRecord"); T(2, r.Name); I(70, (r.IsFrozen ? 1 : 0) | (r.IsLocked ? 4 : 0));
            Culoare(r.Color, r.IsOff); T(6, Nume(r.LinetypeObjectId, "Continuous")); I(290, r.IsPlottable ? 1 : 0); I(370, (int)r.LineWeight);
            if (r.Description.Length > 0) { T(1001, "AcAecLayerStandard"); T(1000, ""); T(1000, r.Description); }
            if (r.Transparency.IsByAlpha) { T(1001, "AcCmTransparency"); I(1071, 0x2000000 | r.Transparency.Alpha); }
        });
        Tabel("STYLE", db.TextStyleTableId, o =>
        {
            var r = (TextStyleTableRecord)o; var f = r.Font;
            T(100, "AcDbTextStyleTableRecord"); T(2, r.Name); I(70, r.IsShapeFile ? 1 : 0); N(40, r.TextSize); N(41, r.XScale);
            A(50, r.ObliquingAngle); I(71, 0); N(42, r.TextSize > 0 ? r.TextSize : 2.5); T(3, r.FileName); T(4, r.BigFontFileName);
            if (!string.IsNullOrEmpty(f.TypeFace))
            { T(1001, "ACAD"); T(1000, f.TypeFace); I(1071, f.PitchAndFamily | f.CharacterSet << 8 | (f.Italic ? 0x1000000 : 0) | (f.Bold ? 0x2000000 : 0)); }
        });
        // registered applications of the extended data written here
        G(0, "TABLE"); T(2, "APPID"); G(5, Nou()); G(330, "0"); T(100, "AcDbSymbolTable"); I(70, 5);
        foreach (var a in new[] { "ACAD", "AcAecLayerStandard", "AcCmTransparency", "AcDbDynamicBlockGUID", "AcDbBlockRepBTag" })
        { G(0, "APPID"); G(5, Nou()); G(330, "0"); T(100, "AcDbSymbolTableRecord"); T(100, "AcDbRegAppTableRecord"); T(2, a); I(70, 0); }
        G(0, "ENDTAB");
        Tabel("DIMSTYLE", db.DimStyleTableId, o =>
        {
            var r = (DimStyleTableRecord)o;
            T(100, "AcDbDimStyleTableRecord"); T(2, r.Name); I(70, 0); N(40, r.Dimscale); N(41, r.Dimasz); N(42, r.Dimexo); N(44, r.Dimexe);
            N(140, r.Dimtxt); N(144, r.Dimlfac); N(147, r.Dimgap); I(173, r.Dimsah ? 1 : 0); I(271, r.Dimdec); H(340, r.Dimtxsty);
            if (!r.Dimblk.IsNull) H(342, r.Dimblk);
        });
        // a dynamic block is marked; an anonymous block drawn for a reference to one names it
        var rep = db.Toate.OfType<BlockReference>().Where(x => !x.Dinamic.IsNull).GroupBy(x => x.BlockTableRecord).ToDictionary(x => x.Key, x => x.First().Dinamic);
        Tabel("BLOCK_RECORD", db.BlockTableId, o =>
        {
            var r = (BlockTableRecord)o;
            T(100, "AcDbBlockTableRecord"); T(2, r.Name); H(340, r.LayoutId); I(70, (int)r.Units); I(280, 1); I(281, 0);
            if (r.Dinamic) { T(1001, "AcDbDynamicBlockGUID"); T(1000, "{" + Guid.Empty + "}"); }
            if (rep.TryGetValue(r.ObjectId, out var d)) { T(1001, "AcDbBlockRepBTag"); I(1070, 1); H(1005, d); }
        });
    }
    void Tabel(string nume, ObjectId id, Action<SymbolTableRecord> scrie)
    {
        var rec = ((SymbolTable)id.O!).Select(i => (SymbolTableRecord)i.O!).ToList();
        G(0, "TABLE"); T(2, nume); H(5, id); G(330, "0"); T(100, "AcDbSymbolTable"); I(70, rec.Count);
        foreach (var r in rec) { G(0, nume); H(nume == "DIMSTYLE" ? 105 : 5, r.ObjectId); H(330, id); T(100, "AcDbSymbolTableRecord"); scrie(r); }
        G(0, "ENDTAB");
    }

    // every block definition; model space and the paper space hold their entities in ENTITIES
    void Blocuri()
    {
        foreach (var id in (BlockTable)db.BlockTableId.O!)
        {
            var b = (BlockTableRecord)id.O!;
            Cap("BLOCK", id); T(100, "AcDbBlockBegin"); T(2, b.Name);
            I(70, (b.IsAnonymous ? 1 : 0) | (b.HasAttributeDefinitions ? 2 : 0) | (b.IsFromExternalReference ? 4 : 0));
            P(10, b.Origin); T(3, b.Name); T(1, b.PathName);
            if (b.Comments.Length > 0) T(4, b.Comments);
            if (id != db.ModelSpaceId && id != db.PaperSpaceId) Entitati(id);
            Cap("ENDBLK", id); T(100, "AcDbBlockEnd");
        }
    }
    void Cap(string n, ObjectId btr) { G(0, n); G(5, Nou()); H(330, btr); T(100, "AcDbEntity"); if (Hartie(btr)) I(67, 1); T(8, "0"); }
    bool Hartie(ObjectId btr) => btr.O is BlockTableRecord { IsLayout: true } && btr != db.ModelSpaceId;
    void Entitati(ObjectId btr) { if (btr.O is BlockTableRecord b) foreach (var id in b) Entitate((Entity)id.O!); }

    // common entity codes: handle, owner, space, layer, linetype, colour, lineweight, linetype scale, visibility, transparency
    void Comun(Entity e, string? n = null)
    {
        G(0, n ?? e.NumeDxf ?? "ENTITY"); G(5, e.H.ToString("X")); H(330, e.Proprietar); T(100, "AcDbEntity");
        if (Hartie(e.Proprietar)) I(67, 1);
        T(8, e.Layer);
        if (!string.Equals(e.Linetype, "ByLayer", StringComparison.OrdinalIgnoreCase)) T(6, e.Linetype);
        if (!e.Color.IsByLayer) Culoare(e.Color, false);
        if (e.LineWeight != LineWeight.ByLayer) I(370, (int)e.LineWeight);
        if (e.LinetypeScale != 1) N(48, e.LinetypeScale);
        if (!e.Visible) I(60, 1);
        if (e.Transparency.IsByAlpha) I(440, 0x2000000 | e.Transparency.Alpha);
    }
    void Seq(Entity e) { G(0, "SEQEND"); G(5, Nou()); H(330, e.ObjectId); T(100, "AcDbEntity"); T(8, e.Layer); }
    void Lung(string t)
    {   // long text in 250-character chunks (3), the last one 1
        int k = 0;
        for (; t.Length - k > 250; k += 250) T(3, t.Substring(k, 250));
        T(1, t.Substring(k));
    }

    void Entitate(Entity e)
    {
        // Entity types with no case here are left out of the file without notice, whereas
        // AutoCAD's DXF output writes every entity.
        switch (e)
        {
            case Line l: Comun(e); T(100, "AcDbLine"); P(10, l.StartPoint); P(11, l.EndPoint); break;
            case Polyline p:
                Comun(e); T(100, "AcDbPolyline"); I(90, p.V.Count); I(70, p.Closed ? 1 : 0);
                if (p.Elevation != 0) N(38, p.Elevation);
                foreach (var v in p.V)
                {
                    P(10, v.P);
                    if (v.W0 != 0 || v.W1 != 0) { N(40, v.W0); N(41, v.W1); }
                    if (v.B != 0) N(42, v.B);
                }
                break;
            case Polyline2d p:
                Comun(e); T(100, "AcDb2dPolyline"); I(66, 1); P(10, new Point3d(0, 0, p.Elevation)); I(70, p.Closed ? 1 : 0);
                foreach (var id in p.Varfuri)
                    if (id.O is Vertex2d { Sters: false } v)
                    {
                        Comun(v); T(100, "AcDbVertex"); T(100, "AcDb2dVertex"); P(10, v.Position); N(40, v.StartWidth); N(41, v.EndWidth); N(42, v.Bulge);
                        I(70, v.VertexType switch { Vertex2dType.SplineControlVertex => 16, Vertex2dType.SplineFitVertex => 8, Vertex2dType.CurveFitVertex => 1, _ => 0 });
                    }
                Seq(e);
                break;
            case Polyline3d p:
                Comun(e); T(100, "AcDb3dPolyline"); I(66, 1); P(10, Point3d.Origin); I(70, 8 | (p.Closed ? 1 : 0));
                foreach (var q in p.Puncte)
                { G(0, "VERTEX"); G(5, Nou()); H(330, e.ObjectId); T(100, "AcDbEntity"); T(8, e.Layer); T(100, "AcDbVertex"); T(100, "AcDb3dPolylineVertex"); P(10, q); I(70, 32); }
                Seq(e);
                break;
            case Circle c: Comun(e); T(100, "AcDbCircle"); P(10, c.Center); N(40, c.Radius); break;
            case Arc a: Comun(e); T(100, "AcDbCircle"); P(10, a.Center); N(40, a.Radius); T(100, "AcDbArc"); A(50, a.StartAngle); A(51, a.EndAngle); break;
            case Ellipse l: Comun(e); T(100, "AcDbEllipse"); P(10, l.Center); V(11, l.MajorAxis); N(40, l.RadiusRatio); N(41, l.P0); N(42, l.P1); break;
            case Spline p:
                Comun(e); T(100, "AcDbSpline"); I(70, (p.Inchis ? 1 : 0) | 8); I(71, p.Degree);
                I(72, p.Noduri.Count); I(73, p.Control.Count); I(74, p.Fit.Count);
                foreach (var x in p.Noduri) N(40, x);
                foreach (var w in p.Ponderi) N(41, w);
                foreach (var q in p.Control) P(10, q);
                foreach (var q in p.Fit) P(11, q);
                break;
            case Leader l:
                Comun(e); T(100, "AcDbLeader"); T(3, Nume(db.Dimstyle)); I(71, l.HasArrowHead ? 1 : 0); I(72, 0);
                I(73, l.Annotation.IsNull ? 3 : 0); I(76, l.Varfuri.Count);
                foreach (var q in l.Varfuri) P(10, q);
                if (!l.Annotation.IsNull) H(340, l.Annotation);
                break;
            case Hatch h:
                Comun(e); T(100, "AcDbHatch"); P(10, new Point3d(0, 0, h.Elevation)); V(210, h.Normal); T(2, h.PatternName);
                I(70, h.IsSolidFill ? 1 : 0); I(71, h.Associative ? 1 : 0); I(91, h.Bucle.Count);
                foreach (var b in h.Bucle)
                {   // every loop as a polyline loop (with bulges)
                    var c = b.Drum; bool cuB = c.B.Any(x => x != 0);
                    I(92, (int)b.Tip | 2); I(72, cuB ? 1 : 0); I(73, 1); I(93, c.P.Count);
                    for (int i = 0; i < c.P.Count; i++) { N(10, c.P[i].X); N(20, c.P[i].Y); if (cuB) N(42, c.B[i]); }
                    I(97, b.Ids.Count);
                    foreach (var id in b.Ids) H(330, id);
                }
                I(75, 0); I(76, (int)h.PatternType);
                if (!h.IsSolidFill) { A(52, h.PatternAngle); N(41, h.PatternScale); I(77, 0); I(78, 0); }
                I(98, 0);
                break;
            case Viewport v:
                Comun(e); T(100, "AcDbViewport"); P(10, v.CenterPoint); N(40, v.Width); N(41, v.Height); I(68, v.On ? 1 : 0); I(69, v.Number);
                P(12, v.ViewCenter); V(16, v.ViewDirection); P(17, v.ViewTarget); N(45, v.ViewHeight); I(90, v.Locked ? 16384 : 0);
                break;
            case DBText t: Text(t); break;
            case MText t:
                Comun(e); T(100, "AcDbMText"); P(10, t.Location); N(40, t.TextHeight); N(41, t.Width); I(71, (int)t.Attachment); I(72, 1);
                Lung(t.Contents ?? ""); T(7, Nume(t.TextStyleId, "Standard")); V(11, EntGeo.Directie(t.Rotation));
                break;
            case Table t:
                Comun(e); T(100, "AcDbBlockReference"); T(2, t.Name); P(10, t.Position); T(100, "AcDbTable"); I(280, 0);
                H(342, t.TableStyle); H(343, t.BlockTableRecord); V(11, EntGeo.Directie(t.Rotation));
                I(90, 22); I(91, t.Inaltimi.Count); I(92, t.Latimi.Count);
                foreach (var x in t.Inaltimi) N(141, x);
                foreach (var x in t.Latimi) N(142, x);
                for (int r = 0; r < t.Inaltimi.Count; r++)
                    for (int c = 0; c < t.Latimi.Count; c++)
                    {
                        int ui = t.Unite.FindIndex(x => x.Item1 == r && x.Item2 == c);
                        var u = ui >= 0 ? t.Unite[ui] : (r, c, r, c);
                        I(171, 1); I(172, 0); I(173, t.Acoperita(r, c) ? 1 : 0); I(174, 0);
                        I(175, u.Item4 - c + 1); I(176, u.Item3 - r + 1); I(91, 0); I(178, 0); N(145, 0);
                        if (t.InaltimiText.TryGetValue((r, c), out var ih)) N(140, ih);
                        T(1, t.Texte.TryGetValue((r, c), out var tx) ? tx : "");
                    }
                break;
            case BlockReference b:
                var at = b.Atribute.Where(x => x.O is DBText { Sters: false }).ToList();
                Comun(e); T(100, "AcDbBlockReference"); if (at.Count > 0) I(66, 1);
                T(2, b.Name); P(10, b.Position); N(41, b.ScaleFactors.X); N(42, b.ScaleFactors.Y); N(43, b.ScaleFactors.Z); A(50, b.Rotation);
                foreach (var a in at) Text((DBText)a.O!);
                if (at.Count > 0) Seq(e);
                break;
            case Dimension d:
                var p4 = d.Puncte().ToList(); double m = 0;
                try { m = d.Measurement; } catch { }
                Comun(e); T(100, "AcDbDimension"); I(280, 0); P(10, p4[3]); P(11, d.TextPosition);
                I(70, (d is AlignedDimension ? 1 : 0) | 32 | 128); T(1, d.DimensionText); T(3, Nume(d.DimensionStyle, Nume(db.Dimstyle))); N(42, m);
                T(100, "AcDbAlignedDimension"); P(13, p4[0]); P(14, p4[1]);
                if (d is RotatedDimension rd) { A(50, rd.Rotation); T(100, "AcDbRotatedDimension"); }
                break;
            case MLeader l:
                Comun(e); T(100, "AcDbMLeader"); I(270, 2); T(300, "CONTEXT_DATA{"); N(40, l.Scale); N(41, l.TextHeight);
                I(290, l.MText != null ? 1 : 0);
                if (l.MText is { } mt) { T(304, mt.Contents); P(12, mt.Location); N(42, mt.Rotation); N(43, mt.Width); H(340, mt.TextStyleId); }
                I(290, l.BlockContentId.IsNull ? 0 : 1);
                if (!l.BlockContentId.IsNull) { H(341, l.BlockContentId); P(15, l.BlockPosition); }
                for (int i = 0; i < l.Linii.Count; i++)
                {
                    T(302, "LEADER{"); T(304, "LEADER_LINE{");
                    foreach (var q in l.Linii[i]) P(10, q);
                    I(91, i); T(305, "}"); T(303, "}");
                }
                T(301, "}"); I(170, (int)l.ContentType);
                int k = 0;
                foreach (var kv in l.ValoriBloc) { H(330, kv.Key); I(177, k++); N(44, 0); T(302, kv.Value); }
                break;
        }
    }
    void Text(DBText t)
    {
        Comun(t); T(100, "AcDbText"); P(10, t.Position); N(40, t.Height); T(1, t.TextString); A(50, t.Rotation); N(41, t.WidthFactor);
        A(51, t.Oblique); T(7, Nume(t.TextStyleId, "Standard")); I(72, (int)t.HorizontalMode); P(11, t.AlignmentPoint);
        switch (t)
        {
            case AttributeDefinition d:
                T(100, "AcDbAttributeDefinition"); I(280, 0); T(3, d.Prompt); T(2, d.Tag); I(70, (d.Invisible ? 1 : 0) | (d.Constant ? 2 : 0)); I(73, 0); I(74, (int)t.VerticalMode);
                break;
            case AttributeReference a: T(100, "AcDbAttribute"); I(280, 0); T(2, a.Tag); I(70, a.Invisible ? 1 : 0); I(73, 0); I(74, (int)t.VerticalMode); break;
            default: T(100, "AcDbText"); I(73, (int)t.VerticalMode); break;
        }
    }

    // the named-objects dictionary and, depth first, what its dictionaries hold
    void Obiect(DBObject o)
    {
        // Only dictionaries, layouts, plot settings, geographic data and xrecords produce output
        // here, whereas AutoCAD writes every object in the OBJECTS section.
        if (o.Sters || !scrise.Add(o)) return;
        void Cap(string n) { G(0, n); G(5, o.H.ToString("X")); H(330, o.Proprietar); }
        switch (o)
        {
            case DBDictionary d:
                var l = d.Intrari.Where(x => x.Id.O is { Sters: false }).ToList();
                Cap("DICTIONARY"); T(100, "AcDbDictionary"); I(281, 1);
                foreach (var (k, id) in l) { T(3, k); H(350, id); }
                foreach (var (_, id) in l) Obiect(id.O!);
                break;
            case Layout y:
                Cap("LAYOUT"); Plot(y); T(100, "AcDbLayout"); T(1, y.LayoutName); I(70, 1); I(71, y.TabOrder);
                P(10, new Point2d(0, 0)); P(11, y.Dimensiune); P(12, Point3d.Origin); P(13, Point3d.Origin); V(16, Vector3d.XAxis); V(17, Vector3d.YAxis);
                I(76, 0); H(330, y.BlockTableRecordId);
                break;
            case PlotSettings p: Cap("PLOTSETTINGS"); Plot(p); break;
            case GeoLocationData geo:
                Cap("GEODATA"); T(100, "AcDbGeoData"); I(90, 3); H(330, geo.BlockTableRecordId); I(70, (int)geo.TypeOfCoordinates);
                I(91, (int)geo.HorizontalUnits); T(303, geo.CoordinateSystem);
                break;
            case Xrecord x:
                Cap("XRECORD"); T(100, "AcDbXrecord"); I(280, 1);
                foreach (var v in x.Data?.AsArray() ?? []) Val(v.TypeCode, v.Value);
                break;
        }
    }
    void Plot(PlotSettings p)
    {
        T(100, "AcDbPlotSettings"); T(1, ""); T(2, p.Dispozitiv); T(4, p.Hartie); T(6, "");
        foreach (var c in new[] { 40, 41, 42, 43 }) N(c, 0);
        N(44, p.Dimensiune.X); N(45, p.Dimensiune.Y);
        foreach (var c in new[] { 46, 47, 48, 49, 140, 141 }) N(c, 0);
        N(142, 1); N(143, 1); I(70, (p.Centrat ? 4 : 0) | (p.ScaraStandard ? 16 : 0) | (p.ModelType ? 1024 : 0));
        I(72, (int)p.Unitati); I(73, (int)p.Rotatie); I(74, (int)p.Tip); T(7, ""); I(75, (int)p.TipScara); N(147, 1);
    }
}
