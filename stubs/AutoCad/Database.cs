// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices core; AutoCAD itself can't be had here).
// All state of a DBObject lives in its instance fields; transactions undo by field snapshots.
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Drawable : RXObject { }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }
    public enum FileOpenMode { OpenForReadAndAllShare = 3 }
    public enum DuplicateRecordCloning { Ignore = 1, Replace = 2 }
    public enum DwgVersion { AC1032 = 33 }
    // a drawing file may hold the other INSUNITS values (3, 8-13, 15-21) too
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, Decimeters = 14 }
    public enum MeasurementValue { English = 0, Metric = 1 }
    // hundredths of a millimetre; the add-in casts the other standard weights from their numbers
    public enum LineWeight { ByLineWeightDefault = -3, ByLayer = -1, LineWeight100 = 100 }
    public enum AnnotativeStates { False = 1, True = 2 }

    public readonly struct Handle(long value) : IEquatable<Handle>
    {
        internal long Value { get; } = value;
        public bool Equals(Handle h) => h.Value == Value;
        public override bool Equals(object? o) => o is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X");
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject? O;
        internal ObjectId(DBObject o) { O = o; }
        public static ObjectId Null => default;
        public bool IsNull => O == null;
        public bool IsErased => O?.Sters ?? false;
        public bool IsValid => O?.Db != null;
        public Database? Database => O?.Db;
        public RXClass? ObjectClass => O?.GetRXClass();
        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.O, b.O);
        public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.O, b.O);
        public bool Equals(ObjectId o) => ReferenceEquals(O, o.O);
        public override bool Equals(object? o) => o is ObjectId i && Equals(i);
        public override int GetHashCode() => O == null ? 0 : RuntimeHelpers.GetHashCode(O);
        public override string ToString() => "(" + (O?.H ?? 0) + ")";
    }

    public class ObjectIdCollection : Collection<ObjectId>, IDisposable
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(new List<ObjectId>(ids)) { }
        public void Dispose() { }
    }
    public class DBObjectCollection : Collection<DBObject>, IDisposable
    {
        public void Dispose() { }
    }
    // Source id → clone id, filled by WblockCloneObjects.
    public sealed class IdMapping : IDisposable
    {
        internal readonly Dictionary<ObjectId, ObjectId> Perechi = new();
        public IdPair this[ObjectId sursa] => new(Perechi[sursa]);
        public void Dispose() { }
    }

    public readonly struct IdPair
    {
        internal IdPair(ObjectId value) { Value = value; }
        public ObjectId Value { get; }
    }

    public struct Extents3d
    {
        bool plin;
        internal Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; plin = true; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        internal void AddPoint(Point3d p)
        {
            if (!plin) { MinPoint = MaxPoint = p; plin = true; return; }
            MinPoint = new(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { if (!e.plin) return; AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        // the box of the 8 transformed corners
        internal void TransformBy(Matrix3d m)
        {
            if (!plin) return;
            Point3d a = MinPoint, b = MaxPoint; plin = false;
            for (int i = 0; i < 8; i++)
                AddPoint(new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z).TransformBy(m));
        }
        internal static Extents3d DinPuncte(IEnumerable<Point3d> puncte)
        {
            var e = new Extents3d();
            foreach (var p in puncte) e.AddPoint(p);
            return e.plin ? e : throw new Exception(ErrorStatus.InvalidExtents);
        }
        public override string ToString() => $"({MinPoint},{MaxPoint})";
    }

    public class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(DBObject o) { DBObject = o; }
        public DBObject DBObject { get; }
    }
    public class ObjectErasedEventArgs : ObjectEventArgs { internal ObjectErasedEventArgs(DBObject o) : base(o) { } }

    public abstract class DBObject : Drawable
    {
        internal Database? Db;
        internal ObjectId Proprietar;
        internal long H;
        internal bool Sters;
        internal bool Scriere; // open for write in a transaction

        public ObjectId ObjectId => Db == null ? ObjectId.Null : new(this);
        public Handle Handle => new(H);
        public ObjectId OwnerId => Proprietar;
        public bool IsErased => Sters;
        public bool IsWriteEnabled => Db == null || Scriere;

        public void UpgradeOpen()
        {
            if (Db == null || Scriere) return;
            (Db.TranzactieCurenta ?? throw new Exception(ErrorStatus.NoActiveTransactions)).Deschide(this, false);
        }
        public void Erase() => Erase(true);
        internal virtual void Erase(bool erasing)
        {
            if (Db == null) throw new Exception(ErrorStatus.NotInDatabase);
            if (Sters == erasing) return;
            // Erasing here never checks that the object is open for write; it only records an undo
            // snapshot through Scrie, whereas AutoCAD throws eNotOpenForWrite when the object was
            // opened for read.
            Scrie();
            Sters = erasing;
            Db.AnuntaStergere(this);
        }
        // a non-db deep copy (lists/dictionaries copied, non-db child objects cloned)
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.Db = null; c.H = 0; c.Proprietar = default; c.Sters = c.Scriere = false; c.Ptr = NouPtr();
            Instantanee.Adanceste(c);
            return c;
        }
        // records an undo snapshot in the current transaction (call before mutating outside a ForWrite open)
        internal void Scrie() => Db?.TranzactieCurenta?.Salveaza(this);
        // called by Database.Adauga once Db, handle and owner are set
        internal virtual void LaAdaugare() { }
    }

    public abstract class Entity : DBObject
    {
        ObjectId stratId, tipLinieId;
        string? stratNume, tipLinieNume;
        Color culoare = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        LineWeight grosime = LineWeight.ByLayer;
        double scaraTipLinie = 1;
        Transparency transparenta;
        bool vizibil = true;

        internal virtual string? NumeDxf => null;

        public string Layer
        {
            get => stratId.O is SymbolTableRecord r ? r.Name : stratNume ?? "0";
            set => (stratId, stratNume) = DupaNume(d => d.LayerTableId, value, "stratul ");
        }
        public ObjectId LayerId { get => stratId; set { stratId = value; stratNume = null; } }
        public string Linetype
        {
            get => tipLinieId.O is SymbolTableRecord r ? r.Name : tipLinieNume ?? "ByLayer";
            set => (tipLinieId, tipLinieNume) = DupaNume(d => d.LinetypeTableId, value, "tipul de linie ");
        }
        // a record named in the entity's (else the working) drawing; outside a drawing an unknown name is kept for later
        (ObjectId, string?) DupaNume(Func<Database, ObjectId> tabel, string nume, string ce)
        {
            // If no drawing is found, or no record matches, the stub keeps the bare name without
            // complaint. AutoCAD instead looks the name up in the working database even for an
            // entity not yet added, and throws eKeyNotFound when it is missing.
            var id = (Db ?? Database.Lucru)?.Cauta(tabel, nume) ?? default;
            if (id.IsNull && Db != null) throw new Exception(ErrorStatus.KeyNotFound, ce + nume);
            return (id, id.IsNull ? nume : null);
        }
        internal ObjectId LinetypeId { set { tipLinieId = value; tipLinieNume = null; } }
        public Color Color { get => culoare; set => culoare = value ?? culoare; }
        public int ColorIndex { get => culoare.ColorIndex; set => culoare = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public LineWeight LineWeight { get => grosime; set => grosime = value; }
        public double LinetypeScale { get => scaraTipLinie; set => scaraTipLinie = value; }
        public Transparency Transparency { get => transparenta; set => transparenta = value; }
        internal bool Visible { get => vizibil; set => vizibil = value; }

        public void SetDatabaseDefaults() => SetDatabaseDefaults(Database.Lucru ?? Db ?? throw new Exception(ErrorStatus.NoDatabase, "nu e niciun desen de lucru"));
        public virtual void SetDatabaseDefaults(Database db)
        {
            LayerId = db.Clayer;
            LinetypeId = db.Cauta(d => d.LinetypeTableId, "ByLayer");
            culoare = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            grosime = LineWeight.ByLayer;
            scaraTipLinie = 1;
            transparenta = default;
        }
        public virtual Extents3d GeometricExtents => throw new Exception(ErrorStatus.InvalidExtents);
        public virtual void TransformBy(Matrix3d transform) => throw new Exception(ErrorStatus.NotApplicable);

        internal bool PeStratBlocat => stratId.O is LayerTableRecord { IsLocked: true };
        // An entity entering a database takes its layer/linetype from there (by name), else the current layer.
        internal override void LaAdaugare()
        {
            if (stratId.O?.Db != Db) { var id = Db!.Cauta(d => d.LayerTableId, Layer); LayerId = id.IsNull ? Db.Clayer : id; }
            if (tipLinieId.O?.Db != Db) LinetypeId = Db!.Cauta(d => d.LinetypeTableId, Linetype) is { IsNull: false } t ? t : Db.Cauta(d => d.LinetypeTableId, "ByLayer");
            foreach (var id in Copii ?? []) if (id.O is { Db: null } c) Db.Adauga(c, ObjectId);
        }
        // the entities it owns (a 2D polyline's vertices, a block reference's attributes): they join the database,
        // are erased and copied with it
        internal virtual List<ObjectId>? Copii { get => null; set { } }
        internal override void Erase(bool erasing) { base.Erase(erasing); foreach (var id in Copii ?? []) if (id.O is { Db: not null } o) o.Erase(erasing); }
        // the copy gets its own (not yet added) children
        public override object Clone()
        {
            var c = (Entity)base.Clone();
            if (Copii is { } l) c.Copii = l.Where(i => i.O is { Sters: false }).Select(i => new ObjectId((DBObject)i.O!.Clone())).ToList();
            return c;
        }
    }

    public sealed class TransactionManager
    {
        readonly Database db;
        internal readonly List<Transaction> Stiva = new();
        internal TransactionManager(Database db) { this.db = db; }
        public Transaction StartTransaction() => Porneste(new Transaction(db));
        public OpenCloseTransaction StartOpenCloseTransaction() => Porneste(new OpenCloseTransaction(db));
        T Porneste<T>(T t) where T : Transaction { Stiva.Add(t); return t; }
        internal Transaction? TopTransaction => Stiva.Count == 0 ? null : Stiva[^1];
    }

    public class Transaction : RXObject
    {
        readonly Database db;
        // first snapshot of each object written in this transaction, in order
        internal readonly Dictionary<DBObject, object?[]> Salvari = new(Referinta.Instanta);
        internal readonly List<DBObject> Adaugate = new();
        bool gata;
        internal Transaction(Database db) { this.db = db; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        internal DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var o = id.O ?? throw new Exception(ErrorStatus.NullObjectId);
            if (o.Db == null) throw new Exception(ErrorStatus.NotInDatabase);
            if (o.Sters && !openErased) throw new Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) Deschide(o, forceOpenOnLockedLayer);
            return o;
        }
        internal void Deschide(DBObject o, bool fortat)
        {
            if (!fortat && o is Entity { PeStratBlocat: true }) throw new Exception(ErrorStatus.OnLockedLayer);
            Salveaza(o);
            o.Scriere = true;
        }
        internal void Salveaza(DBObject o) { if (!Salvari.ContainsKey(o)) Salvari[o] = Instantanee.Ia(o); }
        /// <summary>
        /// This stub ignores a false add and ignores any object not yet in a database. In AutoCAD,
        /// passing false takes the object back out of the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add && obj.Db != null) Deschide(obj, true); }

        public virtual void Commit()
        {
            if (gata) throw new Exception(ErrorStatus.NoActiveTransactions, "tranzacția s-a încheiat");
            gata = true;
            db.TransactionManager.Stiva.Remove(this);
            if (db.TranzactieCurenta is { } sus)
            {   // an inner commit hands its undo record to the outer transaction
                foreach (var kv in Salvari) if (!sus.Salvari.ContainsKey(kv.Key)) sus.Salvari[kv.Key] = kv.Value;
                sus.Adaugate.AddRange(Adaugate);
                return;
            }
            var noi = new HashSet<DBObject>(Adaugate, Referinta.Instanta);
            foreach (var o in Salvari.Keys)
            {
                o.Scriere = false;
                if (!o.Sters && !noi.Contains(o)) db.AnuntaModificare(o);
            }
            foreach (var o in Adaugate) o.Scriere = false;
        }
        /// <summary>
        /// Abort is internal here, so callers can undo only by disposing without committing; in
        /// AutoCAD, Transaction.Abort is public.
        /// </summary>
        internal void Abort()
        {
            if (gata) return;
            gata = true;
            db.TransactionManager.Stiva.Remove(this);
            var noi = new HashSet<DBObject>(Adaugate, Referinta.Instanta);
            bool exterior = db.TranzactieCurenta == null;
            foreach (var kv in Salvari.Reverse())
            {
                var o = kv.Key;
                bool eraSters = o.Sters;
                Instantanee.Pune(o, kv.Value);
                if (exterior) o.Scriere = false;
                if (noi.Contains(o)) continue;
                if (eraSters != o.Sters) db.AnuntaStergere(o);
                else db.AnuntaModificare(o);
            }
            for (int i = Adaugate.Count - 1; i >= 0; i--) db.Retrage(Adaugate[i]);
        }
        public override void Dispose() => Abort();
    }

    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database db) : base(db) { }
    }

    sealed class Referinta : IEqualityComparer<DBObject>
    {
        internal static readonly Referinta Instanta = new();
        public bool Equals(DBObject? a, DBObject? b) => ReferenceEquals(a, b);
        public int GetHashCode(DBObject o) => RuntimeHelpers.GetHashCode(o);
    }

    // Field-level snapshots of objects (undo), deep copies (Clone) and CopyFrom.
    static class Instantanee
    {
        static readonly ConcurrentDictionary<Type, FieldInfo[]> campuri = new();
        const BindingFlags Toate = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        internal static FieldInfo[] Campuri(Type t) => campuri.GetOrAdd(t, t =>
        {
            var l = new List<FieldInfo>();
            for (var x = t; x != null && x != typeof(object); x = x.BaseType) l.AddRange(x.GetFields(Toate));
            return l.ToArray();
        });
        static object? Copie(object? v)
        {
            if (v is DBObject { Db: null } o) return o.Clone();
            if (v == null || !v.GetType().IsGenericType) return v;
            var g = v.GetType().GetGenericTypeDefinition();
            if (g == typeof(List<>)) return Activator.CreateInstance(v.GetType(), v);
            if (g == typeof(Dictionary<,>)) return Activator.CreateInstance(v.GetType(), v, v.GetType().GetProperty("Comparer")!.GetValue(v));
            return v;
        }
        internal static object?[] Ia(object o) => Campuri(o.GetType()).Select(f => Copie(f.GetValue(o))).ToArray();
        internal static void Pune(object o, object?[] v) { var f = Campuri(o.GetType()); for (int i = 0; i < f.Length; i++) f[i].SetValue(o, v[i]); }
        internal static void Adanceste(object o) { foreach (var f in Campuri(o.GetType())) f.SetValue(o, Copie(f.GetValue(o))); }
        // copies the fields declared by `tip` (CopyFrom of plot settings, dimension style data)
        internal static void Copiaza(object din, object spre, Type tip) { foreach (var f in tip.GetFields(Toate)) f.SetValue(spre, Copie(f.GetValue(din))); }
    }

    public partial class Database : RXObject
    {
        internal static Database? Lucru { get; set; }

        readonly Dictionary<long, DBObject> harta = new();
        internal long Seed = 1; // next free handle (HANDSEED)
        ObjectId spatiuCurent;
        bool distrus;

        /// <summary>
        /// The noDocument flag is ignored in this stub, while AutoCAD uses it to decide whether the
        /// new database is tied to the current document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) Implicit();
        }

        public TransactionManager TransactionManager { get; }
        internal Transaction? TranzactieCurenta => TransactionManager.TopTransaction;
        internal readonly Dictionary<string, object> Variabile = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ANGBASE"] = 0.0, ["ANGDIR"] = (short)0, ["INSBASE"] = Point3d.Origin, ["GEOMAPMODE"] = (short)0, ["DIMBLK"] = "",
        };

        public ObjectId BlockTableId { get; internal set; }
        public ObjectId LayerTableId { get; internal set; }
        public ObjectId LinetypeTableId { get; internal set; }
        public ObjectId TextStyleTableId { get; internal set; }
        public ObjectId DimStyleTableId { get; internal set; }
        public ObjectId NamedObjectsDictionaryId { get; internal set; }
        public ObjectId LayoutDictionaryId => Dictionar("ACAD_LAYOUT");
        public ObjectId MLeaderStyleDictionaryId => Dictionar("ACAD_MLEADERSTYLE");
        public ObjectId TableStyleDictionaryId => Dictionar("ACAD_TABLESTYLE");
        internal ObjectId ModelSpaceId { get; set; }
        internal ObjectId PaperSpaceId { get; set; }
        public ObjectId CurrentSpaceId { get => spatiuCurent.IsNull ? ModelSpaceId : spatiuCurent; internal set => spatiuCurent = value; }

        public string Filename { get; internal set; } = "";
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public int Lunits { get; set; } = 2;
        public int Luprec { get; set; } = 4;
        public int Aunits { get; set; }
        public int Auprec { get; set; }
        public MeasurementValue Measurement { get; set; } = MeasurementValue.Metric;
        /// <summary>
        /// The setter is internal in this stub, while AutoCAD's Database.TileMode can be set by any
        /// caller.
        /// </summary>
        public bool TileMode { get; internal set; } = true;
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId Celtype { get; set; }
        public ObjectId Tablestyle { get; set; }
        public Color Cecolor { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public double Ltscale { get; set; } = 1;
        public bool Psltscale { get; set; } = true;
        public double Celtscale { get; set; } = 1;
        public double Dimscale { get; set; } = 1;
        public double Textsize { get; set; } = 2.5;
        public AnnotationScale Cannoscale { get; set; } = new("1:1");
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new();
        public LayerStateManager LayerStateManager => stari ??= new LayerStateManager(this);
        LayerStateManager? stari;

        // drawing extents from the model-space entities (Extmin > Extmax when there are none)
        public Point3d Extmin => Limite()?.MinPoint ?? new Point3d(1e20, 1e20, 1e20);
        /// <summary>
        /// This stub computes both extents afresh from the model-space entities on every read.
        /// AutoCAD stores EXTMIN and EXTMAX in the header, so there they can lag behind the
        /// entities until the extents are updated.
        /// </summary>
        public Point3d Extmax => Limite()?.MaxPoint ?? new Point3d(-1e20, -1e20, -1e20);
        Extents3d? Limite()
        {
            if (ModelSpaceId.O is not BlockTableRecord ms) return null;
            Extents3d? r = null;
            foreach (var id in ms)
            {
                if (id.O is not Entity e) continue;
                try { var x = e.GeometricExtents; if (r is { } v) { v.AddExtents(x); r = v; } else r = x; } catch { }
            }
            return r;
        }

        public event EventHandler<ObjectEventArgs>? ObjectAppended, ObjectUnappended, ObjectReappended, ObjectModified;
        public event EventHandler<ObjectErasedEventArgs>? ObjectErased;
        public event EventHandler? DatabaseToBeDestroyed;
        internal void AnuntaModificare(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
        internal void AnuntaStergere(DBObject o) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o));

        // Adds an object: handle (keeps a free preset H, e.g. from a file), database, owner.
        internal ObjectId Adauga(DBObject o, ObjectId proprietar)
        {
            if (o.Db != null) throw new Exception(ErrorStatus.AlreadyInDb);
            if (o.H <= 0 || harta.ContainsKey(o.H)) o.H = Seed;
            harta[o.H] = o;
            if (o.H >= Seed) Seed = o.H + 1;
            o.Db = this; o.Proprietar = proprietar; o.Sters = false;
            o.LaAdaugare();
            TranzactieCurenta?.Adaugate.Add(o);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
            return new ObjectId(o);
        }
        // undoes Adauga (transaction abort): the object leaves the handle map and stays erased
        internal void Retrage(DBObject o)
        {
            harta.Remove(o.H);
            o.Sters = true; o.Scriere = false;
            ObjectUnappended?.Invoke(this, new ObjectEventArgs(o));
        }
        internal IEnumerable<DBObject> Toate => harta.Values.Where(o => !o.Sters);
        internal DBObject? DupaHandle(long h) => harta.TryGetValue(h, out var o) ? o : null;
        internal ObjectId Cauta(Func<Database, ObjectId> tabel, string nume) => tabel(this).O is SymbolTable t ? t.Cauta(nume) : default;
        ObjectId Dictionar(string cheie) =>
            NamedObjectsDictionaryId.O is DBDictionary d && d.Contains(cheie) ? d.GetAt(cheie) : default;

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = DupaHandle(handle.Value) is { } o ? new ObjectId(o) : default;
            return !id.IsNull;
        }

        // Drops from `ids` every object still referenced by an ObjectId field of a live object or of the header,
        // and the records AutoCAD never purges.
        public void Purge(ObjectIdCollection ids)
        {
            var folosite = new HashSet<ObjectId>();
            void Din(object o)
            {
                foreach (var f in Instantanee.Campuri(o.GetType()))
                    if (f.FieldType == typeof(ObjectId) && f.Name != nameof(DBObject.Proprietar)) folosite.Add((ObjectId)f.GetValue(o)!);
            }
            Din(this);
            foreach (var o in Toate) Din(o);
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                var o = ids[i].O;
                bool fix = o switch
                {
                    LayerTableRecord l => l.Name == "0",
                    LinetypeTableRecord l => l.Name is "ByBlock" or "ByLayer" or "Continuous",
                    TextStyleTableRecord s => s.Name == "Standard",
                    BlockTableRecord b => b.IsLayout,
                    _ => false,
                };
                if (fix || folosite.Contains(ids[i])) ids.RemoveAt(i);
            }
        }

        // current dimension variables from a style
        public void SetDimstyleData(DimStyleTableRecord s)
        {
            Dimscale = s.Dimscale;
            Variabile["DIMTXT"] = s.Dimtxt; Variabile["DIMASZ"] = s.Dimasz; Variabile["DIMGAP"] = s.Dimgap;
            Variabile["DIMEXE"] = s.Dimexe; Variabile["DIMEXO"] = s.Dimexo; Variabile["DIMLFAC"] = s.Dimlfac;
            Variabile["DIMDEC"] = (short)s.Dimdec; Variabile["DIMSAH"] = (short)(s.Dimsah ? 1 : 0);
            Variabile["DIMBLK"] = s.Dimblk.O is BlockTableRecord b ? b.Name : "";
            Variabile["DIMTXSTY"] = s.Dimtxsty.O is TextStyleTableRecord t ? t.Name : "Standard";
        }

        // The default metric drawing (acadiso-like).
        internal void Implicit()
        {
            var no = new DBDictionary();
            NamedObjectsDictionaryId = Adauga(no, default);
            BlockTableId = Adauga(new BlockTable(), default);
            LayerTableId = Adauga(new LayerTable(), default);
            LinetypeTableId = Adauga(new LinetypeTable(), default);
            TextStyleTableId = Adauga(new TextStyleTable(), default);
            DimStyleTableId = Adauga(new DimStyleTable(), default);
            T Tabel<T>(ObjectId id) => (T)(object)id.O!;

            var lt = Tabel<LinetypeTable>(LinetypeTableId);
            lt.Add(new LinetypeTableRecord { Name = "ByBlock" });
            Celtype = lt.Add(new LinetypeTableRecord { Name = "ByLayer" });
            var cont = lt.Add(new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
            Clayer = Tabel<LayerTable>(LayerTableId).Add(new LayerTableRecord
            { Name = "0", Color = Color.FromColorIndex(ColorMethod.ByAci, 7), LinetypeObjectId = cont });
            Textstyle = Tabel<TextStyleTable>(TextStyleTableId).Add(new TextStyleTableRecord
            { Name = "Standard", FileName = "arial.ttf", Font = new FontDescriptor("Arial", false, false, 0, 34) });
            var iso = new DimStyleTableRecord { Name = "ISO-25", Dimtxsty = Textstyle };
            Dimstyle = Tabel<DimStyleTable>(DimStyleTableId).Add(iso);
            SetDimstyleData(iso);

            var bt = Tabel<BlockTable>(BlockTableId);
            ModelSpaceId = bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            PaperSpaceId = bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });

            DBDictionary Sub(string nume) { var d = new DBDictionary(); no.SetAt(nume, d); return d; }
            var lay = Sub("ACAD_LAYOUT");
            Sub("ACAD_GROUP");
            Sub("ACAD_MLEADERSTYLE").SetAt("Standard", new Xrecord());
            Tablestyle = Sub("ACAD_TABLESTYLE").SetAt("Standard", new Xrecord());
            foreach (var (nume, btr, model) in new[] { ("Model", ModelSpaceId, true), ("Layout1", PaperSpaceId, false) })
            {
                var l = new Layout(model) { LayoutName = nume, TabOrder = model ? 0 : 1, BlockTableRecordId = btr };
                ((BlockTableRecord)btr.O!).LayoutId = lay.SetAt(nume, l);
            }
        }

        /// <summary>
        /// Disposing here only raises DatabaseToBeDestroyed once, and every object stays mapped and
        /// usable, while AutoCAD releases the native database.
        /// </summary>
        public override void Dispose()
        {
            if (distrus) return;
            distrus = true;
            DatabaseToBeDestroyed?.Invoke(this, EventArgs.Empty);
        }
    }
}
