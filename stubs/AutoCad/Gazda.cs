// Stand-in for AutoCAD's host side (AutoCAD itself can't be had here): the main thread with its
// Dispatcher, NETLOAD of an add-in, and the command line that runs its [CommandMethod] commands.
// Mono's Dispatcher only implements BeginInvoke(priority, delegate): Invoke from another thread
// hangs and an exception escaping a posted delegate stops Dispatcher.Run, so everything goes through
// Posteaza/PeFir below.
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Threading;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadGazda;

public static class Gazda
{
    static Dispatcher? fir;
    static readonly object blocare = new();
    static readonly Dictionary<string, MethodInfo> comenzi = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<Type, object> instante = [];
    static readonly List<IExtensionApplication> aplicatii = [];

    /// <summary>AutoCAD's main thread (started once): STA, running the Dispatcher, with Windows Forms pumped.</summary>
    public static Dispatcher FirPrincipal()
    {
        lock (blocare)
        {
            if (fir != null) return fir;
            var gata = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                fir = Dispatcher.CurrentDispatcher;
                SynchronizationContext.SetSynchronizationContext(new Context());
                // Windows Forms windows on this thread get their messages between dispatcher work (once Windows
                // Forms is in use: its first control replaces the synchronization context).
                new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background, (_, _) =>
                {
                    // an exception from a window's handler is reported; the pump goes on
                    try
                    {
                        if (SynchronizationContext.Current is not Context || System.Windows.Forms.Application.OpenForms.Count > 0)
                            System.Windows.Forms.Application.DoEvents();
                    }
                    catch (System.Exception e) { Raporteaza(e); }
                }, fir).Start();
                gata.Set();
                // An exception from work the add-in posted is reported, as AutoCAD does, and the loop goes on
                // (in a new frame: Mono's Dispatcher.Run cannot be restarted).
                while (!fir.HasShutdownStarted)
                    try { Dispatcher.PushFrame(new DispatcherFrame()); } catch (System.Exception e) when (e is not ThreadAbortException) { Raporteaza(e.GetBaseException()); }
            }) { IsBackground = true, Name = "AutoCAD" };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            gata.Wait();
            return fir!;
        }
    }

    /// <summary>Runs <paramref name="f"/> on the main thread and waits; its exception is rethrown here.</summary>
    public static T PeFir<T>(Func<T> f)
    {
        var d = FirPrincipal();
        if (d.CheckAccess()) return f();
        T rez = default!;
        ExceptionDispatchInfo? eroare = null;
        using var gata = new ManualResetEventSlim();
        d.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            try { rez = f(); } catch (System.Exception e) { eroare = ExceptionDispatchInfo.Capture(e); } finally { gata.Set(); }
        }));
        gata.Wait();
        eroare?.Throw();
        return rez;
    }

    public static void PeFir(Action a) => PeFir<object?>(() => { a(); return null; });

    /// <summary>Queues work on the main thread (not awaited); an exception is reported.</summary>
    internal static void Posteaza(Action a) =>
        FirPrincipal().BeginInvoke(DispatcherPriority.Normal, new Action(() => { try { a(); } catch (System.Exception e) { Raporteaza(e); } }));

    /// <summary>NETLOAD: loads the add-in, calls its ExtensionApplication's Initialize, registers its commands.</summary>
    public static void Incarca(string caleDll) => PeFir(() =>
    {
        // an add-in already loaded (e.g. referenced by the tests) is used as it is, not loaded twice
        var nume = AssemblyName.GetAssemblyName(caleDll).FullName;
        var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == nume) ?? Assembly.LoadFrom(caleDll);
        Type[] tipuri;
        try { tipuri = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { tipuri = e.Types.Where(t => t != null).ToArray(); }
        lock (comenzi)
            foreach (var m in tipuri.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)))
                foreach (var c in m.GetCustomAttributes<CommandMethodAttribute>())
                    comenzi[c.GlobalName] = m;
        foreach (var a in asm.GetCustomAttributes<ExtensionApplicationAttribute>())
        {
            var app = (IExtensionApplication)Activator.CreateInstance(a.Type);
            aplicatii.Add(app);
            app.Initialize();
        }
    });

    internal static bool Are(string nume) { lock (comenzi) return comenzi.ContainsKey(nume); }

    /// <summary>Runs a registered command on the main thread, synchronously; its exception is printed.</summary>
    public static void Comanda(string nume) => PeFir(() =>
    {
        MethodInfo? m;
        lock (comenzi) comenzi.TryGetValue(nume.TrimStart('_', '.'), out m);
        if (m == null) { Console.WriteLine($"Comanda necunoscuta \"{nume}\"."); return; }
        try
        {
            object? tinta = null;
            if (!m.IsStatic && !instante.TryGetValue(m.DeclaringType!, out tinta))
                instante[m.DeclaringType!] = tinta = Activator.CreateInstance(m.DeclaringType!);
            m.Invoke(tinta, null);
        }
        catch (System.Exception e) { Raporteaza(e is TargetInvocationException { InnerException: { } i } ? i : e); }
    });

    /// <summary>Unload: Terminate of every loaded add-in, on the main thread.</summary>
    public static void Termina() => PeFir(() =>
    {
        foreach (var a in aplicatii) a.Terminate();
        aplicatii.Clear();
    });

    internal static void Raporteaza(System.Exception e) => Console.WriteLine($"\nUnhandled Exception: {e}\n");

    /// <summary>await continuations return to the main thread, as on AutoCAD's.</summary>
    sealed class Context : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => Posteaza(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => PeFir(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}
