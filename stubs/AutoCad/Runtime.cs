// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime API (AutoCAD itself can't be had here).
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class ExtensionApplicationAttribute(Type type) : Attribute { internal Type Type { get; } = type; }

public interface IExtensionApplication { void Initialize(); void Terminate(); }

[Flags] public enum CommandFlags { Modal = 0, Session = 0x20000 }

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    /// <summary>
    /// The flags argument is ignored.
    /// </summary>
    public CommandMethodAttribute(string globalName, CommandFlags flags = CommandFlags.Modal) { GlobalName = globalName; }
    internal string GlobalName { get; }
}

public enum ErrorStatus
{
    InvalidInput, KeyNotFound, DuplicateKey, WasErased, OnLockedLayer, InvalidExtents, NotApplicable, FileNotFound,
    BadDxfFile, CannotBeErasedByCaller, InvalidPlotInfo, NullObjectId, NotInDatabase, AlreadyInDb, InvalidSymbolTableName,
    WrongObjectType, NoActiveTransactions, InvalidIndex, NoDatabase,
}

public class Exception : System.Exception
{
    internal Exception(ErrorStatus es, string? mesaj = null) : base(mesaj ?? "e" + es) { ErrorStatus = es; }
    public ErrorStatus ErrorStatus { get; }
}

public abstract class RXObject : IDisposable
{
    static long contor;
    internal IntPtr Ptr = NouPtr();
    internal static IntPtr NouPtr() => new(Interlocked.Increment(ref contor) * 8 + 0x10000);
    public IntPtr UnmanagedObject => Ptr;

    static readonly ConcurrentDictionary<Type, RXClass> clase = new();
    public static RXClass GetClass(Type type) => clase.GetOrAdd(type, t => new RXClass(t));
    public RXClass GetRXClass() => GetClass(GetType());
    public virtual void CopyFrom(RXObject other) => throw new Exception(ErrorStatus.NotApplicable);
    public virtual void Dispose() { }
}

public sealed class RXClass : RXObject
{
    internal readonly Type Tip;
    string? dxf; bool aflat;
    internal RXClass(Type t) { Tip = t; }
    // DXF name of an entity kind, read from an uninitialised instance (NumeDxf is a constant per type).
    public string? DxfName
    {
        get
        {
            // Classes that are not entities give null here, unlike AutoCAD, which also names
            // classes such as layer records.
            if (!aflat && typeof(Entity).IsAssignableFrom(Tip) && !Tip.IsAbstract)
                dxf = ((Entity)FormatterServices.GetUninitializedObject(Tip)).NumeDxf;
            aflat = true;
            return dxf;
        }
    }
    public bool IsDerivedFrom(RXClass other) => other.Tip.IsAssignableFrom(Tip);
    public override string ToString() => "AcDb" + Tip.Name;
}
