// Stand-in for AutoCAD's application API (AutoCAD itself can't be had here): Application and its
// system variables, the documents (DocumentCollection, Document) and the command-line Editor.
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using AutoCadGazda;
using AcEx = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
        /// <summary>
        /// Fixed at 24.3 in this stub, while AutoCAD reports the version of the running program.
        /// </summary>
        internal static Version Version { get; } = new(24, 3);
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;

        /// <summary>
        /// Only prints the message to standard output; AutoCAD shows a modal alert box that the
        /// user must dismiss.
        /// </summary>
        internal static void ShowAlertDialog(string message) => Console.WriteLine(message);
        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();

        // Session-wide variables; per-drawing ones live in the active Database (its properties or Variabile).
        static readonly Dictionary<string, object> globale = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ACADVER"] = "24.3s (LMS Tech)", ["PRODUCT"] = "AutoCAD", ["BACKGROUNDPLOT"] = (short)2,
            ["WSCURRENT"] = "Drafting & Annotation",
        };
        static string Nume(ObjectId id) => id.O is SymbolTableRecord r ? r.Name : "";
        static readonly Dictionary<string, (Func<Database, object> Ia, Action<Database, object>? Pune)> peDesen = new(StringComparer.OrdinalIgnoreCase)
        {
            ["INSUNITS"] = (d => (short)d.Insunits, (d, v) => d.Insunits = (UnitsValue)Convert.ToInt32(v)),
            ["LUNITS"] = (d => (short)d.Lunits, (d, v) => d.Lunits = Convert.ToInt32(v)),
            ["LUPREC"] = (d => (short)d.Luprec, (d, v) => d.Luprec = Convert.ToInt32(v)),
            ["AUNITS"] = (d => (short)d.Aunits, (d, v) => d.Aunits = Convert.ToInt32(v)),
            ["AUPREC"] = (d => (short)d.Auprec, (d, v) => d.Auprec = Convert.ToInt32(v)),
            ["MEASUREMENT"] = (d => (short)d.Measurement, (d, v) => d.Measurement = (MeasurementValue)Convert.ToInt32(v)),
            ["LTSCALE"] = (d => d.Ltscale, (d, v) => d.Ltscale = Convert.ToDouble(v)),
            ["TILEMODE"] = (d => (short)(d.TileMode ? 1 : 0), null),
            ["DIMSCALE"] = (d => d.Dimscale, null),
            ["CLAYER"] = (d => Nume(d.Clayer), null),
            ["TEXTSTYLE"] = (d => Nume(d.Textstyle), null),
            ["DIMSTYLE"] = (d => Nume(d.Dimstyle), null),
            ["CANNOSCALE"] = (d => d.Cannoscale.Name, null),
            ["CGEOCS"] = (d => d.Geo?.CoordinateSystem ?? "", null),
        };
        static Database Desen => DocumentManager.MdiActiveDocument?.Database ?? throw new AcEx(ErrorStatus.InvalidInput, "niciun desen deschis");

        public static object GetSystemVariable(string name)
        {
            if (globale.TryGetValue(name, out var v)) return v;
            if (peDesen.TryGetValue(name, out var p)) return p.Ia(Desen);
            return Desen.Variabile.TryGetValue(name, out v) ? v : throw new AcEx(ErrorStatus.InvalidInput, name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            var vechi = GetSystemVariable(name);
            if (peDesen.TryGetValue(name, out var p)) (p.Pune ?? throw new AcEx(ErrorStatus.InvalidInput, name + " nu se poate schimba"))(Desen, value);
            else
            {
                var nou = vechi is string ? Convert.ToString(value) : vechi is IConvertible ? Convert.ChangeType(value, vechi.GetType()) : value;
                if (name.Equals("DIMBLK", StringComparison.OrdinalIgnoreCase)) nou = Sageata((string)nou);
                (globale.ContainsKey(name) ? globale : Desen.Variabile)[name] = nou;
            }
            if (!Equals(vechi, GetSystemVariable(name))) SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant()));
        }

        // AutoCAD's arrowheads: DIMBLK "_Name" brings the block "_Name" into the drawing.
        static readonly string[] sageti = ["ClosedBlank", "Closed", "Dot", "ArchTick", "Oblique", "Open", "Origin", "Origin2", "Open90",
            "Open30", "DotSmall", "DotBlank", "Small", "BoxBlank", "BoxFilled", "DatumBlank", "DatumFilled", "Integral", "None"];
        static string Sageata(string v)
        {
            if (v is "" or ".") return "";
            var db = Desen;
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var n = sageti.FirstOrDefault(s => s.Equals(v.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
            if (n == null) return bt.Has(v) ? v : throw new AcEx(ErrorStatus.InvalidInput, "săgeata " + v);
            n = "_" + n;
            if (!bt.Has(n))
            {
                bt.UpgradeOpen();
                var btr = new BlockTableRecord { Name = n };
                bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                // Each arrowhead block made here holds just a short line, or a small circle for
                // the dot kinds, not AutoCAD's own arrowhead shapes.
                Entity e = n.StartsWith("_Dot") ? new Circle(Point3d.Origin, Vector3d.ZAxis, 0.5) : new Line(new Point3d(-1, 0, 0), Point3d.Origin);
                btr.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }
            tr.Commit();
            return n;
        }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }
    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
    public class DocumentDestroyedEventArgs : EventArgs { internal DocumentDestroyedEventArgs() { } }
    /// <summary>
    /// Locks nothing in this stub because Dispose is empty, whereas the lock AutoCAD gives from
    /// LockDocument keeps the document locked until it is disposed.
    /// </summary>
    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public sealed class DocumentCollection : IEnumerable<Document>
    {
        readonly List<Document> docs = [];
        int noi;
        Document? activ;

        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;
        public event EventHandler<DocumentDestroyedEventArgs> DocumentDestroyed;

        public int Count { get { lock (docs) return docs.Count; } }
        public IEnumerator<Document> GetEnumerator() { lock (docs) return docs.ToList().GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The active drawing; setting it activates it (and makes its database the working one).</summary>
        public Document MdiActiveDocument
        {
            get => activ;
            set
            {
                if (ReferenceEquals(value, activ)) return;
                activ = value;
                Database.Lucru = value?.Database;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        /// <summary>A new, unsaved drawing from a template ("" or null: the default drawing), made active.</summary>
        public Document Add(string templateFileName)
        {
            Database db;
            if (string.IsNullOrEmpty(templateFileName)) db = new Database(true, false);
            else
            {
                db = new Database(false, false);
                db.ReadDwgFile(templateFileName, FileOpenMode.OpenForReadAndAllShare, true, "");
            }
            return Pune(new Document(db, $"Drawing{Interlocked.Increment(ref noi)}.dwg", false));
        }

        /// <summary>Opens a drawing file as a named document, made active.</summary>
        public Document Open(string fileName, bool forReadOnly = false)
        {
            // forReadOnly is ignored here; AutoCAD opens the drawing read-only when it is true.
            var db = new Database(false, false);
            db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, "");
            return Pune(new Document(db, Path.GetFullPath(fileName), true));
        }

        Document Pune(Document d)
        {
            lock (docs) docs.Add(d);
            MdiActiveDocument = d;
            return d;
        }

        internal void Inchide(Document d)
        {
            lock (docs) if (!docs.Remove(d)) return;
            if (ReferenceEquals(activ, d)) MdiActiveDocument = docs.LastOrDefault();
            if (activ == null) Database.Lucru = null;
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs());
            d.Database.Dispose();
        }

        /// <summary>Runs the callback later on the main thread, in command context (not awaited by callers).</summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data = null)
        {
            var t = new TaskCompletionSource<Task>();
            Gazda.Posteaza(() => { try { t.SetResult(callback(data)); } catch (System.Exception e) { t.SetException(e); } });
            return t.Task.Unwrap();
        }
    }

    public sealed class Document
    {
        internal Document(Database db, string name, bool named)
        {
            Database = db; Name = name; IsNamedDrawing = named;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        public bool IsNamedDrawing { get; internal set; }
        public DocumentLock LockDocument() => new();
        public void CloseAndDiscard() => Application.DocumentManager.Inchide(this);

        /// <summary>Runs a registered command of the add-in (queued on the main thread); any other text is echoed.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            var text = command.Replace("\x03", "").Trim();
            Console.WriteLine("Command: " + text);
            // Only a command registered by the add-in runs, queued on the main thread. Any other
            // text is echoed and dropped, and the activate, wrap-up and echo flags are ignored.
            // AutoCAD, by contrast, sends the whole string to its command line.
            var nume = text.Split(' ')[0];
            if (Gazda.Are(nume.TrimStart('_', '.'))) Gazda.Posteaza(() => Gazda.Comanda(nume));
        }

        /// <summary>The COM document: its SaveAs(path, type) saves the drawing there and renames the document.</summary>
        public object GetAcadDocument() => new DocumentCom(this);
    }

    internal sealed class DocumentCom(Document doc)
    {
        public void SaveAs(string FullName, int SaveAsType)
        {
            // SaveAsType is ignored and the file is always written in one fixed DWG format, unlike
            // AutoCAD's COM SaveAs, which saves in the format the type names.
            doc.Database.SaveAs(FullName, DwgVersion.AC1032);
            doc.Name = Path.GetFullPath(FullName);
            doc.IsNamedDrawing = true;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;
        public static Version Version => ApplicationServices.Application.Version;
        public static object GetSystemVariable(string name) => ApplicationServices.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => ApplicationServices.Application.SetSystemVariable(name, value);
        public static void ShowAlertDialog(string message) => ApplicationServices.Application.ShowAlertDialog(message);
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK = 5100, Error = -5001 }

    public sealed class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus s, SelectionSet v) { Status = s; Value = v; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    /// <summary>A document's command line: messages go to standard output; pickfirst and view kept per document.</summary>
    public sealed class Editor
    {
        readonly ApplicationServices.Document doc;
        ObjectId[] pickfirst = [];
        Point2d centru = new(210, 148.5);
        double latime = 475.2, inaltime = 297;
        internal Editor(ApplicationServices.Document d) { doc = d; }

        public void WriteMessage(string message) => Console.Write(message);
        /// <summary>
        /// Empty in this stub; AutoCAD redraws the screen here.
        /// </summary>
        public void UpdateScreen() { }

        public PromptSelectionResult SelectImplied()
        {
            var ids = pickfirst.Where(i => !i.IsNull && !i.IsErased).ToArray();
            return ids.Length > 0 ? new(PromptStatus.OK, new SelectionSet(ids)) : new(PromptStatus.Error, null);
        }
        public void SetImpliedSelection(ObjectId[] selectedObjects) => pickfirst = (ObjectId[])selectedObjects.Clone();

        public ViewTableRecord GetCurrentView() => new() { CenterPoint = centru, Width = latime, Height = inaltime };
        public void SetCurrentView(ViewTableRecord value) { centru = value.CenterPoint; latime = value.Width; inaltime = value.Height; }

        /// <summary>The smallest closed model-space curve around the point, as a copy outside the drawing.</summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands)
        {
            // detectIslands is ignored and no boundary is computed from intersecting objects: only
            // an existing closed curve around the point can come back. AutoCAD instead traces the
            // region from the surrounding geometry.
            Curve? ales = null;
            double min = double.MaxValue;
            if (doc.Database.ModelSpaceId.O is BlockTableRecord ms)
                foreach (ObjectId id in ms)
                    if (id.O is Curve { Closed: true, IsErased: false } c && Contine(c, seedPoint))
                        try { var a = Math.Abs(c.Area); if (a < min) (ales, min) = (c, a); } catch (AcEx) { }
            var r = new DBObjectCollection();
            if (ales != null) r.Add((DBObject)ales.Clone());
            return r;
        }

        // point in the polygon sampled along the curve (even-odd rule)
        static bool Contine(Curve c, Point3d p)
        {
            bool inauntru = false;
            var v = PlotEngine.Puncte(c);
            for (int i = 1; i < v.Count; i++)
            {
                Point3d a = v[i - 1], b = v[i];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inauntru = !inauntru;
            }
            return inauntru;
        }
    }
}
