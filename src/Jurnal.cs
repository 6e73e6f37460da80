using System.IO;

namespace BriveTro.AutoCad;

/// <summary>
/// Jurnalul add-in-ului: un fișier text în LocalAppData\BriveTro, scris din orice fir.
/// </summary>
internal static class Jurnal
{
    private static readonly object Lacat = new();

    public static string Cale { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "daltelor-autocad.log");

    public static void Scrie(string text)
    {
        try
        {
            lock (Lacat)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Cale)!);
                File.AppendAllText(Cale, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
        }
        catch { }   // jurnalul nu oprește niciodată add-in-ul
    }

    /// <summary>Scrie eroarea și, cu sesiunea deschisă, o trimite și echipei Brivetro.</summary>
    public static void Eroare(string unde, Exception e)
    {
        Scrie($"EROARE {unde}: {e}");
        Legatura.TrimiteEroarea(unde, e);
    }
}
