// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime API (AutoCAD itself can't be had here).
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class ExtensionApplicationAttribute(Type type) : Attribute { public Type Type { get; } = type; }

public interface IExtensionApplication { void Initialize(); void Terminate(); }

[Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoMultiple = 0x10, Session = 0x20000 }

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute(string globalName, CommandFlags flags = CommandFlags.Modal) : Attribute
{
    public string GlobalName { get; } = globalName;
    public CommandFlags Flags { get; } = flags;
}

public enum ErrorStatus
{
    OK = 0, NotImplementedYet, InvalidInput, KeyNotFound, DuplicateKey, WasErased, NotOpenForWrite, OnLockedLayer,
    InvalidExtents, NotApplicable, FileNotFound, BadDxfFile, InvalidLayer, CannotBeErasedByCaller, InvalidPlotInfo,
    NullObjectId, NotInDatabase, AlreadyInDb, InvalidSymbolTableName, WrongObjectType, NoActiveTransactions,
    InvalidIndex, FilerError, InvalidDwgVersion, NoDatabase,
}

public class Exception(ErrorStatus es, string? mesaj = null) : System.Exception(mesaj ?? "e" + es)
{
    public ErrorStatus ErrorStatus { get; } = es;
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
    public string Name => "AcDb" + Tip.Name;
    public RXClass? MyParent => Tip.BaseType is { } b && typeof(RXObject).IsAssignableFrom(b) ? GetClass(b) : null;
    // DXF name of an entity kind, read from an uninitialised instance (NumeDxf is a constant per type).
    public string? DxfName
    {
        get
        {
            if (!aflat && typeof(Entity).IsAssignableFrom(Tip) && !Tip.IsAbstract)
                dxf = ((Entity)FormatterServices.GetUninitializedObject(Tip)).NumeDxf;
            aflat = true;
            return dxf;
        }
    }
    public bool IsDerivedFrom(RXClass other) => other.Tip.IsAssignableFrom(Tip);
    public override string ToString() => Name;
}
