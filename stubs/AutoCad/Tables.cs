// Stand-in for AutoCAD's symbol tables, dictionaries and related services
// (Autodesk.AutoCAD.DatabaseServices; AutoCAD itself can't be had here).
using System.Collections;
using System.Collections.Specialized;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    internal List<ObjectId> Ids = new();
    internal ObjectId Cauta(string nume) =>
        Ids.FirstOrDefault(i => !i.IsErased && string.Equals(((SymbolTableRecord)i.O!).Name, nume, StringComparison.OrdinalIgnoreCase));
    public bool Has(string key) => !Cauta(key).IsNull;
    public ObjectId this[string key] => Cauta(key) is { IsNull: false } id ? id : throw new Exception(ErrorStatus.KeyNotFound, key);
    public ObjectId Add(SymbolTableRecord value)
    {
        if (Db == null) throw new Exception(ErrorStatus.NotInDatabase);
        if (string.IsNullOrEmpty(value.Name)) throw new Exception(ErrorStatus.InvalidSymbolTableName);
        if (Has(value.Name)) throw new Exception(ErrorStatus.DuplicateKey, value.Name);
        Scrie();
        var id = Db.Adauga(value, ObjectId);
        Ids.Add(id);
        return id;
    }
    public IEnumerator<ObjectId> GetEnumerator() => Ids.Where(i => !i.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
public sealed class BlockTable : SymbolTable { }
public sealed class LayerTable : SymbolTable { }
public sealed class LinetypeTable : SymbolTable { }
public sealed class TextStyleTable : SymbolTable { }
public sealed class DimStyleTable : SymbolTable { }

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
    public bool IsDependent => Name.Contains('|');
}

public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    public const string ModelSpace = "*Model_Space";
    internal const string PaperSpace = "*Paper_Space";
    internal List<ObjectId> Entitati = new();
    internal bool Dinamic;
    internal ObjectId LayoutId { get; set; }
    public Point3d Origin { get; set; }
    public UnitsValue Units { get; set; }
    internal string Comments { get; set; } = "";
    public string PathName { get; internal set; } = "";
    public bool IsLayout => !LayoutId.IsNull || Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase)
        || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
    public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
    public bool IsFromExternalReference => PathName.Length > 0;
    public bool IsDynamicBlock => Dinamic;
    /// <summary>
    /// Always false in this stub, unlike AutoCAD, which reports true for an external reference that
    /// is unloaded.
    /// </summary>
    public bool IsUnloaded => false;
    public bool HasAttributeDefinitions => Entitati.Any(i => !i.IsErased && i.O is AttributeDefinition);

    public ObjectId AppendEntity(Entity entity)
    {
        if (Db == null) throw new Exception(ErrorStatus.NotInDatabase);
        Scrie();
        var id = Db.Adauga(entity, ObjectId);
        Entitati.Add(id);
        return id;
    }
    // references to this block anywhere in the drawing
    public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
        new(Db?.Toate.OfType<BlockReference>().Where(r => r.BlockTableRecord == ObjectId).Select(r => r.ObjectId).ToArray() ?? []);
    public IEnumerator<ObjectId> GetEnumerator() => Entitati.Where(i => !i.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    public ObjectId LinetypeObjectId { get; set; }
    public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
    public bool IsPlottable { get; set; } = true;
    public bool IsOff { get; set; }
    public bool IsFrozen { get; set; }
    public bool IsLocked { get; set; }
    public string Description { get; set; } = "";
    internal Transparency Transparency { get; set; }

    internal override void LaAdaugare()
    {
        if (LinetypeObjectId.O?.Db == Db) return;
        var n = LinetypeObjectId.O is SymbolTableRecord r ? r.Name : "Continuous";
        LinetypeObjectId = Db!.Cauta(d => d.LinetypeTableId, n) is { IsNull: false } id ? id : Db.Cauta(d => d.LinetypeTableId, "Continuous");
    }
    internal override void Erase(bool erasing)
    {
        if (erasing && Db != null && (Name == "0" || ObjectId == Db.Clayer)) throw new Exception(ErrorStatus.CannotBeErasedByCaller, "stratul " + Name);
        base.Erase(erasing);
    }
}

public sealed class LinetypeTableRecord : SymbolTableRecord
{
    internal List<double> Liniute = new();
    public string AsciiDescription { get; set; } = "";
    public double PatternLength { get; set; }
}

public sealed class TextStyleTableRecord : SymbolTableRecord
{
    public FontDescriptor Font { get; set; }
    public string FileName { get; set; } = "";
    internal string BigFontFileName { get; set; } = "";
    public bool IsShapeFile { get; set; }
    public double TextSize { get; set; }
    public double XScale { get; set; } = 1;
    public double ObliquingAngle { get; set; }
    public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
}

// Defaults are the ISO-25 values of a metric drawing.
public sealed class DimStyleTableRecord : SymbolTableRecord
{
    public double Dimtxt { get; set; } = 2.5;
    public double Dimasz { get; set; } = 2.5;
    public double Dimscale { get; set; } = 1;
    public double Dimgap { get; set; } = 0.625;
    public double Dimexe { get; set; } = 1.25;
    public double Dimexo { get; set; } = 0.625;
    public double Dimlfac { get; set; } = 1;
    public int Dimdec { get; set; } = 2;
    public ObjectId Dimblk { get; set; }
    public ObjectId Dimtxsty { get; set; }
    public bool Dimsah { get; set; }
    public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;
    // copies the dimension variables, not the name
    public override void CopyFrom(RXObject other) =>
        Instantanee.Copiaza(other as DimStyleTableRecord ?? throw new Exception(ErrorStatus.WrongObjectType), this, typeof(DimStyleTableRecord));
}

public sealed class ViewTableRecord : SymbolTableRecord
{
    public double Width { get; set; }
    public double Height { get; set; }
    public Point2d CenterPoint { get; set; }
}

public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    internal List<(string Cheie, ObjectId Id)> Intrari = new();
    int Index(string cheie) => Intrari.FindIndex(e => !e.Id.IsErased && string.Equals(e.Cheie, cheie, StringComparison.OrdinalIgnoreCase));
    public bool Contains(string searchKey) => Index(searchKey) >= 0;
    public ObjectId GetAt(string entryName) => Index(entryName) is var i && i >= 0 ? Intrari[i].Id : throw new Exception(ErrorStatus.KeyNotFound, entryName);
    // adds (or replaces, erasing the old object) an entry; a new object joins the database owned by this dictionary
    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        if (Db == null) throw new Exception(ErrorStatus.NotInDatabase);
        Scrie();
        ObjectId id;
        if (newValue.Db == null) id = Db.Adauga(newValue, ObjectId);
        else { newValue.Scrie(); newValue.Proprietar = ObjectId; id = newValue.ObjectId; }
        int i = Index(searchKey);
        if (i < 0) { Intrari.Add((searchKey, id)); return id; }
        var vechi = Intrari[i].Id;
        Intrari[i] = (searchKey, id);
        if (vechi != id) vechi.O!.Erase();
        return id;
    }
    internal ObjectId Remove(string key)
    {
        int i = Index(key);
        if (i < 0) throw new Exception(ErrorStatus.KeyNotFound, key);
        Scrie();
        var id = Intrari[i].Id;
        Intrari.RemoveAt(i);
        return id;
    }
    public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
        Intrari.Where(e => !e.Id.IsErased).Select(e => new DBDictionaryEntry(e.Cheie, e.Id)).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public readonly struct DBDictionaryEntry
{
    internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}

public class Xrecord : DBObject
{
    List<TypedValue> date = new();
    public ResultBuffer? Data
    {
        get => date.Count == 0 ? null : new ResultBuffer(date.ToArray());
        set => date = value == null ? new() : value.AsArray().ToList();
    }
}

public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
{
    readonly List<TypedValue> valori;
    public ResultBuffer(params TypedValue[] values) { valori = new(values); }
    public TypedValue[] AsArray() => valori.ToArray();
    public IEnumerator<TypedValue> GetEnumerator() => valori.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public readonly struct TypedValue(int typeCode, object value)
{
    internal short TypeCode { get; } = (short)typeCode;
    public object Value { get; } = value;
    public override string ToString() => $"({TypeCode},{Value})";
}

public enum DxfCode { Text = 1, Real = 40 }

[Flags]
public enum LayerStateMasks { On = 1, Frozen = 2, Locked = 4, Plot = 8, Color = 0x20, LineType = 0x40, LineWeight = 0x80 }

// Layer states are Xrecords in the named-objects dictionary entry ACAD_LAYERSTATES:
// (90 mask), then per layer (8 name) (90 flags off/frozen/locked/plot = 1/2/4/8) (62 aci | 420 rgb) (6 linetype) (370 lineweight).
public sealed class LayerStateManager
{
    const string Cheie = "ACAD_LAYERSTATES";
    readonly Database db;
    internal LayerStateManager(Database db) { this.db = db; }

    DBDictionary? Dictionar(bool creeaza)
    {
        // Layer states are kept in the named-objects dictionary here, unlike AutoCAD, which keeps
        // ACAD_LAYERSTATES in the extension dictionary of the layer table.
        var no = (DBDictionary)db.NamedObjectsDictionaryId.O!;
        if (no.Contains(Cheie)) return (DBDictionary)no.GetAt(Cheie).O!;
        if (!creeaza) return null;
        var d = new DBDictionary();
        no.SetAt(Cheie, d);
        return d;
    }
    public ObjectId LayerStatesDictionaryId(bool createIfNotPresent) => Dictionar(createIfNotPresent)?.ObjectId ?? ObjectId.Null;
    public bool HasLayerState(string name) => Dictionar(false)?.Contains(name) == true;

    /// <summary>
    /// The viewport argument is ignored, so no viewport layer overrides are saved.
    /// </summary>
    public void SaveLayerState(string name, LayerStateMasks mask, ObjectId viewportId)
    {
        var v = new List<TypedValue> { new(90, (int)mask) };
        foreach (var id in (LayerTable)db.LayerTableId.O!)
        {
            var l = (LayerTableRecord)id.O!;
            v.Add(new(8, l.Name));
            v.Add(new(90, (l.IsOff ? 1 : 0) | (l.IsFrozen ? 2 : 0) | (l.IsLocked ? 4 : 0) | (l.IsPlottable ? 8 : 0)));
            v.Add(l.Color.IsByColor ? new(420, l.Color.Rgb24) : new TypedValue(62, l.Color.ColorIndex));
            v.Add(new(6, l.LinetypeObjectId.O is SymbolTableRecord t ? t.Name : "Continuous"));
            v.Add(new(370, (int)l.LineWeight));
        }
        Dictionar(true)!.SetAt(name, new Xrecord { Data = new ResultBuffer(v.ToArray()) });
    }

    /// <summary>
    /// The viewport and restoreFlags arguments are ignored. Layers not named in the state are left
    /// as they are, and no viewport overrides are restored.
    /// </summary>
    public void RestoreLayerState(string name, ObjectId viewportId, int restoreFlags, LayerStateMasks mask)
    {
        var d = Dictionar(false);
        if (d == null || !d.Contains(name)) throw new Exception(ErrorStatus.KeyNotFound, "starea de straturi " + name);
        var v = ((Xrecord)d.GetAt(name).O!).Data?.AsArray() ?? [];
        if (v.Length > 0) mask &= (LayerStateMasks)(int)v[0].Value;
        var tabel = (LayerTable)db.LayerTableId.O!;
        LayerTableRecord? l = null;
        foreach (var t in v.Skip(1))
        {
            if (t.TypeCode == 8)
            {
                l = tabel.Has((string)t.Value) ? (LayerTableRecord)tabel[(string)t.Value].O! : null;
                l?.Scrie();
                continue;
            }
            if (l == null) continue;
            bool M(LayerStateMasks m) => (mask & m) != 0;
            switch (t.TypeCode)
            {
                case 90:
                    int f = (int)t.Value;
                    if (M(LayerStateMasks.On)) l.IsOff = (f & 1) != 0;
                    if (M(LayerStateMasks.Frozen) && l.ObjectId != db.Clayer) l.IsFrozen = (f & 2) != 0;
                    if (M(LayerStateMasks.Locked)) l.IsLocked = (f & 4) != 0;
                    if (M(LayerStateMasks.Plot)) l.IsPlottable = (f & 8) != 0;
                    break;
                case 62 when M(LayerStateMasks.Color): l.Color = Color.FromColorIndex(ColorMethod.ByAci, Convert.ToInt16(t.Value)); break;
                case 420 when M(LayerStateMasks.Color): l.Color = Color.DinRgb24((int)t.Value); break;
                case 6 when M(LayerStateMasks.LineType):
                    var lt = db.Cauta(x => x.LinetypeTableId, (string)t.Value);
                    if (!lt.IsNull) l.LinetypeObjectId = lt;
                    break;
                case 370 when M(LayerStateMasks.LineWeight): l.LineWeight = (LineWeight)(int)t.Value; break;
            }
        }
    }

    public void DeleteLayerState(string name)
    {
        var d = Dictionar(false);
        if (d == null || !d.Contains(name)) throw new Exception(ErrorStatus.KeyNotFound, "starea de straturi " + name);
        d.Remove(name).O!.Erase();
    }
}

public sealed class DatabaseSummaryInfo
{
    internal DatabaseSummaryInfo() { }
    public string Title { get; internal set; } = "";
    public string Subject { get; internal set; } = "";
    public string Author { get; internal set; } = "";
    public string Keywords { get; internal set; } = "";
    public string Comments { get; internal set; } = "";
    public string LastSavedBy { get; internal set; } = "";
    public string RevisionNumber { get; internal set; } = "";
    public string HyperlinkBase { get; internal set; } = "";
    internal OrderedDictionary Proprii = new();
    public IDictionaryEnumerator CustomProperties => Copie(Proprii).GetEnumerator();
    internal static OrderedDictionary Copie(IDictionary d) { var r = new OrderedDictionary(); foreach (DictionaryEntry e in d) r.Add(e.Key, e.Value); return r; }
}

public sealed class DatabaseSummaryInfoBuilder
{
    readonly OrderedDictionary proprii;
    public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
    {
        (Title, Subject, Author, Keywords, Comments, LastSavedBy, RevisionNumber, HyperlinkBase) =
            (info.Title, info.Subject, info.Author, info.Keywords, info.Comments, info.LastSavedBy, info.RevisionNumber, info.HyperlinkBase);
        proprii = DatabaseSummaryInfo.Copie(info.Proprii);
    }
    public string Title { get; set; }
    public string Subject { get; set; }
    public string Author { get; set; }
    public string Keywords { get; set; }
    public string Comments { get; set; }
    internal string LastSavedBy { get; set; }
    internal string RevisionNumber { get; set; }
    internal string HyperlinkBase { get; set; }
    public IDictionary CustomPropertyTable => proprii;
    public DatabaseSummaryInfo ToDatabaseSummaryInfo() => new()
    {
        Title = Title, Subject = Subject, Author = Author, Keywords = Keywords, Comments = Comments,
        LastSavedBy = LastSavedBy, RevisionNumber = RevisionNumber, HyperlinkBase = HyperlinkBase,
        Proprii = DatabaseSummaryInfo.Copie(proprii),
    };
}

public sealed class AnnotationScale
{
    internal AnnotationScale(string name) { Name = name; }
    public string Name { get; }
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
    public static void ValidateSymbolName(string name, bool allowVerticalBar)
    {
        var interzise = allowVerticalBar ? "<>/\\\":;?*,=`" : "<>/\\\":;?*|,=`";
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny(interzise.ToCharArray()) >= 0)
            throw new Exception(ErrorStatus.InvalidInput, "nume nevalid: " + name);
    }
}

public static class UnitsConverter
{
    // metres per unit, indexed by UnitsValue
    static readonly double[] metri =
    [
        1, 0.0254, 0.3048, 1609.344, 0.001, 0.01, 1, 1000, 2.54e-8, 2.54e-5, 0.9144, 1e-10, 1e-9, 1e-6, 0.1,
        10, 100, 1e9, 1.495978707e11, 9.4607304725808e15, 3.0856775814913673e16, 1200.0 / 3937,
    ];
    public static double GetConversionFactor(UnitsValue from, UnitsValue to) =>
        from == UnitsValue.Undefined || to == UnitsValue.Undefined ? 1 : metri[(int)from] / metri[(int)to];
}
