using System.Threading.Tasks;
using System.Windows.Threading;

namespace BriveTro.AutoCad;

/// <summary>
/// Rulează comenzile primite de Legatura pe firul principal al lui AutoCAD. Modificările
/// aprobate și loturile desen_pdf merg în contextul comenzii; restul la Comenzi.Executa.
/// </summary>
internal static class Executor
{
    /// <summary>null cât timp add-in-ul e oprit</summary>
    private static volatile Dispatcher? _fir;

    /// <summary>Pe firul principal al lui AutoCAD, ca Actualizare.</summary>
    public static void Initializeaza() => _fir = Dispatcher.CurrentDispatcher;

    public static void Opreste() => _fir = null;

    /// <summary>Rezultatul JSON al comenzii, ori excepția ei (mesajul ajunge la serviciu).</summary>
    internal static Task<string> Ruleaza(string fel, string parametri)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var fir = _fir;
        if (fir == null)
        {
            tcs.SetException(new InvalidOperationException("add-in-ul AutoCAD nu primeste comenzi acum"));
            return tcs.Task;
        }
        fir.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            try
            {
                var p = fel is "modifica" or "desen_pdf" ? Parametri(parametri) : null;
                if (fel == "modifica" && p != null && Modificari.InComanda(p)) Modificari.AplicaInComanda(p, tcs);
                else if (fel == "desen_pdf" && p != null && DesenPdf.InComanda(p)) DesenPdf.AplicaInComanda(p, tcs);
                else tcs.TrySetResult(Comenzi.Executa(fel, parametri));
            }
            catch (Exception e) { tcs.TrySetException(e); }
        }));
        return tcs.Task;
    }

    /// <summary>JSON-ul stricat merge mai departe la Comenzi, care dă eroarea lui.</summary>
    private static Dictionary<string, object?>? Parametri(string parametri)
    {
        try { return JsonCititor.Obiect(string.IsNullOrEmpty(parametri) ? "{}" : parametri); }
        catch (FormatException) { return null; }
    }
}
