// Stand-in for AutoCAD's console (AutoCAD itself can't be had here): `acad <add-in.dll> [drawing]`
// opens the drawing (or a new one), loads the add-in like NETLOAD, then runs the command names read
// from standard input until its end, when the add-in is unloaded. A line `!fel {json}` tries one of
// the service's commands through the add-in's executor.
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

namespace AutoCadGazda;

internal static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("folosire: acad <add-in.dll> [desen.dwg|.dxf|.dwt]"); return 1; }
        Gazda.PeFir(() =>
        {
            var dm = Application.DocumentManager;
            try { if (args.Length > 1) { dm.Open(Path.GetFullPath(args[1])); return; } }
            catch (Exception e) { Console.WriteLine($"Nu pot deschide {args[1]}: {e.Message}"); }
            dm.Add("");
        });
        Gazda.Incarca(Path.GetFullPath(args[0]));
        while (true)
        {
            Console.Write("Command: ");
            var linie = Console.ReadLine();
            if (linie == null) break;
            if (linie.StartsWith("!")) Incearca(linie.Substring(1).Trim());
            else if (linie.Trim().Length > 0) Gazda.Comanda(linie.Trim());
        }
        Gazda.Termina();
        Console.WriteLine();
        return 0;
    }

    /// <summary>
    /// `!fel {parametri}`: hands a service command to the add-in's executor, as its service link does
    /// once the service has accepted the key (the service stand-in accepts none), and prints the answer.
    /// </summary>
    static void Incearca(string linie)
    {
        int i = linie.IndexOf(' ');
        string fel = i < 0 ? linie : linie.Substring(0, i), parametri = i < 0 ? "{}" : linie.Substring(i + 1).Trim();
        var executor = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("BriveTro.AutoCad.Executor")).FirstOrDefault(t => t != null);
        if (executor == null) { Console.WriteLine("add-in-ul nu are executor"); return; }
        var sarcina = (Task<string>)executor.GetMethod("Ruleaza", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [fel, parametri]);
        try { Console.WriteLine(sarcina.GetAwaiter().GetResult()); }
        catch (Exception e) { Console.WriteLine("eroare: " + e.Message); }
    }
}
