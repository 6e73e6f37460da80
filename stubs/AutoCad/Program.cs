// Stand-in for AutoCAD's console (AutoCAD itself can't be had here): `acad <add-in.dll> [drawing]`
// opens the drawing (or a new one), loads the add-in like NETLOAD, then runs the command names read
// from standard input until its end, when the add-in is unloaded.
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
            if (linie.Trim().Length > 0) Gazda.Comanda(linie.Trim());
        }
        Gazda.Termina();
        Console.WriteLine();
        return 0;
    }
}
