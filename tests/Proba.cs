using System.Globalization;
using System.Runtime.CompilerServices;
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

    /// <summary>Rezultatul comenzii, citit.</summary>
    public static Dictionary<string, object?> R(string fel, string json = "{}") => Json(Comenzi(fel, json));

    /// <summary>Mesajul exceptiei pe care trebuie s-o dea <paramref name="a"/>.</summary>
    public static string Eroare(Action a) => Assert.ThrowsAny<Exception>(a).Message;

    public static string Eroare(string fel, string json) => Eroare(() => Comenzi(fel, json));

    /// <summary>Id-ul propunerii pentru lista de operatii.</summary>
    public static string Propune(string operatii) => JsonCititor.Text(R("modifica", "{\"operatii\":" + operatii + "}"), "propunere");

    /// <summary>Aplica propunerea cu acordul din chat, cum o face executorul.</summary>
    public static Dictionary<string, object?> Accepta(string id) =>
        Json(Executa("modifica", "{\"propunere\":\"" + id + "\",\"acord\":\"chat\"}"));

    /// <summary>Propune lista de operatii, apoi o aplica cu acordul din chat.</summary>
    public static Dictionary<string, object?> Aplica(string operatii) => Accepta(Propune(operatii));

    /// <summary>Handle-urile schimbarii i a unui rezultat al lui modifica.</summary>
    public static List<string> H(Dictionary<string, object?> r, int i) => ((List<object?>)L(r, "schimbari")[i]["handles"]!).Cast<string>().ToList();

    /// <summary>Liniile desenului, dupa handle: „tip x1 y1 x2 y2…” (rotunjite la 3 zecimale).</summary>
    public static Dictionary<string, string> Linii() => L(R("linii"), "linii").ToDictionary(l => (string)l["handle"]!,
        l => l["tip"] + " " + string.Join(" ", ((List<object?>)l["puncte"]!).SelectMany(q => (List<object?>)q!)
            .Select(v => (Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture), 3) + 0.0).ToString(CultureInfo.InvariantCulture))));

    public static List<Dictionary<string, object?>> L(Dictionary<string, object?> o, string k) =>
        ((List<object?>)o[k]!).Cast<Dictionary<string, object?>>().ToList();

    public static Dictionary<string, object?> O(Dictionary<string, object?> o, string k) => (Dictionary<string, object?>)o[k]!;

    /// <summary>Campurile cerute ale fiecarui element din lista k, ca „a:b:c a:b:c” („-” pentru lipsa).</summary>
    public static string C(Dictionary<string, object?> o, string k, params string[] campuri) =>
        string.Join(" ", L(o, k).Select(x => string.Join(":", campuri.Select(c => x.TryGetValue(c, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "-"))));

    /// <summary>{"cheie":"text"}, escapat de scriitorul add-in-ului (caile Windows au „\”).</summary>
    public static string JsonCu(string cheie, string text) => new JsonScriitor().Obiect().Text(cheie, text).GataObiect().ToString();

    /// <summary>Desenul de proba al stand-in-ului (stubs/AutoCad/proba.dxf).</summary>
    public static string Sursa([CallerFilePath] string f = "") => Path.Combine(Path.GetDirectoryName(f)!, "..", "stubs", "AutoCad", "proba.dxf");

    /// <summary>Deschide proba.dxf (sau alt fisier) ca desen activ.</summary>
    public static void Deschide(string? cale = null) => PeFir(() => { Application.DocumentManager.Open(cale ?? Sursa()); });

    /// <summary>Ce scrie <paramref name="a"/> in consola (gazda scrie acolo linia de comanda).</summary>
    public static string Consola(Action a)
    {
        var vechi = Console.Out;
        var s = new StringWriter();
        Console.SetOut(s);
        try { a(); }
        finally { Console.SetOut(vechi); }
        return s.ToString();
    }

    /// <summary>Ruleaza cu serverul si cheia de proba date, intr-o casa (HOME) noua, fara cheie salvata.</summary>
    public static void CuMediu(string? server, string? cheie, Action a)
    {
        string[] nume = { "HOME", "DALTELOR_SERVER", "DALTELOR_CHEIE_PROBA" };
        string?[] vechi = nume.Select(Environment.GetEnvironmentVariable).ToArray(), noi = { Dosar(), server, cheie };
        for (int i = 0; i < nume.Length; i++) Environment.SetEnvironmentVariable(nume[i], noi[i]);
        try { a(); }
        finally
        {
            for (int i = 0; i < nume.Length; i++) Environment.SetEnvironmentVariable(nume[i], vechi[i]);
        }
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
