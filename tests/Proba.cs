using Autodesk.AutoCAD.ApplicationServices;
using AutoCadGazda;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveTro.AutoCad.Tests;

/// <summary>
/// Porneste add-in-ul in gazda care tine locul AutoCAD-ului, o singura data pe rulare, cu o casa
/// proprie (HOME) si cu serviciul pe un port inchis de pe masina asta.
/// </summary>
internal static class Proba
{
    static Proba()
    {
        string casa = Dosar();
        Environment.SetEnvironmentVariable("HOME", casa);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(casa, ".local", "share"));
        Environment.SetEnvironmentVariable("DALTELOR_SERVER", "http://127.0.0.1:9");
        Gazda.FirPrincipal();
        Gazda.Incarca(typeof(global::BriveTro.AutoCad.Comenzi).Assembly.Location);
    }

    public static Document Desen() => PeFir(() =>
    {
        Document d = Application.DocumentManager.Add("");
        Application.DocumentManager.MdiActiveDocument = d;
        return d;
    });

    /// <summary>Ca legatura: comanda trece prin Executor, pe firul principal al gazdei.</summary>
    public static string Executa(string fel, string json) => Executor.Ruleaza(fel, json).GetAwaiter().GetResult();

    public static string Comenzi(string fel, string json) =>
        PeFir(() => global::BriveTro.AutoCad.Comenzi.Executa(fel, json));

    /// <summary>Propune lista de operatii, apoi o aplica cu acordul din chat, cum o face executorul.</summary>
    public static Dictionary<string, object?> Aplica(string operatii)
    {
        string id = JsonCititor.Text(Json(Comenzi("modifica", "{\"operatii\":" + operatii + "}")), "propunere");
        return Json(Executa("modifica", "{\"propunere\":\"" + id + "\",\"acord\":\"chat\"}"));
    }

    public static void PeFir(Action a) => Gazda.PeFir(a);

    public static T PeFir<T>(Func<T> f) => Gazda.PeFir(f);

    public static string Dosar()
    {
        string d = Path.Combine(Path.GetTempPath(), "brivetro-proba-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    public static Dictionary<string, object?> Json(string s) => JsonCititor.Obiect(s);
}
