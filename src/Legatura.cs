using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BriveTro.AutoCad;

/// <summary>
/// Legătura cu serviciul Brivetro, pe un fir de fundal (AutoCAD nu așteaptă): salutul cu cheia
/// de licență (serviciul o acceptă sau o refuză), apoi comenzile serviciului
/// {id, fel, parametri (text JSON)}, rulate prin Executor, cu rezultatul trimis înapoi; șabloanele
/// .dwt urcă în cont după sablon_urca și coboară din el înainte de _sablon_deschide.
/// </summary>
internal static class Legatura
{
    /// <summary>Cod: statusul HTTP; -1 fără cheie, 0 fără legătură. Corp nu e niciodată null.</summary>
    internal sealed class Raspuns
    {
        public int Cod;
        public string Corp = "";
    }

    private const int Reincercare = 30_000;
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly object Lacat = new();
    private static CancellationTokenSource? _cts;
    private static string _stare = "oprită", _sesiune = "", _dosar = "", _proiect = "", _cale = "";

    public static string VersiuneAutoCad { get; set; } = "";
    public static string Stare => _stare;
    /// <summary>"" cât timp nu e deschisă o sesiune</summary>
    public static string Sesiune => _sesiune;
    public static string Dosar => _dosar;
    public static string Proiect => _proiect;

    /// <summary>Serverul de probă din DALTELOR_SERVER, altfel serviciul; fără „/” la sfârșit.</summary>
    public static string Adresa
    {
        get
        {
            string? s = Environment.GetEnvironmentVariable("DALTELOR_SERVER");
            return !string.IsNullOrWhiteSpace(s) ? s!.Trim().TrimEnd('/') : "https://serviciu.example";
        }
    }

    public static void Porneste()
    {
        lock (Lacat)
        {
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            _stare = "se conectează la " + Adresa + "…";
            var ct = _cts.Token;
            Task.Run(() => Lucreaza(ct));
        }
    }

    /// <summary>Închide legătura și sesiunea; cu <paramref name="curta"/> nu așteaptă mult serviciul.</summary>
    public static void Opreste(bool curta)
    {
        string sesiune;
        lock (Lacat)
        {
            if (_cts == null) return;
            _cts.Cancel();
            _cts = null;
            sesiune = _sesiune;
            _sesiune = _dosar = "";
            _stare = "oprită (ARCHACONECTARE o pornește din nou)";
        }
        Jurnal.Scrie("legatura: oprita");
        if (sesiune.Length > 0)
            Task.Run(() => Trimite("POST", "/archicad/revedere", Cu(sesiune).GataObiect().ToString(), curta ? 1500 : 10_000))
                .Wait(curta ? 2000 : 10_000);
    }

    /// <summary>Desenul curent (("", "") = niciunul); serviciul află de el când sesiunea e deschisă.</summary>
    public static void ProiectCurent(string nume, string cale)
    {
        _proiect = nume;
        _cale = cale;
        Anunta("/archicad/proiect", w => w.Text("proiect", nume).Text("cale", cale));
    }

    /// <summary>Leagă de sesiune dosarul din portal (D-123); "" îl dezleagă. Întoarce "" ori eroarea.</summary>
    public static string DosarAles(string cod)
    {
        string sesiune = _sesiune;
        if (sesiune.Length == 0) return "AutoCAD nu e conectat la Brivetro (vezi ARCHASTARE)";
        var r = CereCuCheia("POST", "/archicad/dosar",
            Cu(sesiune).Text("dosar", cod.Length > 0 ? cod : null).GataObiect().ToString(), 10_000);
        if (r.Cod == 200)
        {
            _dosar = cod;
            Jurnal.Scrie("legatura: dosarul " + (cod.Length > 0 ? cod : "dezlegat"));
            return "";
        }
        string mesaj = "";
        try { mesaj = JsonCititor.Text(JsonCititor.Obiect(r.Corp), "mesaj"); } catch (FormatException) { }
        return mesaj.Length > 0 ? mesaj : $"serviciul n-a legat dosarul (răspuns {r.Cod})";
    }

    /// <summary>Blochează firul care o cheamă (nu pe cel al lui AutoCAD).</summary>
    public static Raspuns CereCuCheia(string metoda, string cale, string corp, int timeoutMs)
    {
        var (cod, date) = Task.Run(() => Trimite(metoda, cale, corp, timeoutMs)).Result;
        return new Raspuns { Cod = cod, Corp = Encoding.UTF8.GetString(date) };
    }

    /// <summary>null dacă nu s-a putut descărca</summary>
    public static byte[]? DescarcaCuCheia(string cale, int timeoutMs)
    {
        var (cod, date) = Task.Run(() => Trimite("GET", cale, null, timeoutMs)).Result;
        return cod == 200 ? date : null;
    }

    /// <summary>Eroarea din jurnal ajunge și la echipa Brivetro, când sesiunea e deschisă.</summary>
    internal static void TrimiteEroarea(string unde, Exception e) =>
        Anunta("/archicad/eroare", w => w.Text("unde", unde).Text("eroare", e.ToString()));

    private static async Task Lucreaza(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            (int Cod, byte[] Date) r;
            try
            {
                r = await Trimite("POST", "/archicad/salut", Salut(), 15_000, ct);
                string corp = Encoding.UTF8.GetString(r.Date);
                string sesiune = r.Cod == 200 ? JsonCititor.Text(JsonCititor.Obiect(corp), "sesiune") : "";
                if (sesiune.Length > 0)
                {
                    Pune(ct, "conectată la " + Adresa, sesiune);
                    Actualizare.DinSalut(corp);
                    r = await Primeste(sesiune, ct);
                }
            }
            catch (Exception e)
            {
                if (ct.IsCancellationRequested) return;
                Jurnal.Eroare("legatura", e);
                r = (0, new byte[0]);
            }
            if (r.Cod == -1) { Pune(ct, "fără cheie Brivetro: comanda ARCHACONECTARE", ""); return; }
            if (r.Cod is 401 or 403)
            {
                Pune(ct, $"serviciul a refuzat cheia ({r.Cod}): comanda ARCHACONECTARE, cu o cheie bună", "");
                return;
            }
            Pune(ct, $"fără legătură cu {Adresa}" + (r.Cod > 0 ? $" (răspuns {r.Cod})" : "") +
                     $"; reîncerc peste {Reincercare / 1000} s", "");
            try { await Task.Delay(Reincercare, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Comenzile serviciului, una câte una, până la primul răspuns care nu e o comandă.</summary>
    private static async Task<(int, byte[])> Primeste(string sesiune, CancellationToken ct)
    {
        while (true)
        {
            var r = await Trimite("GET", "/archicad/comenzi?sesiune=" + Uri.EscapeDataString(sesiune), null, 90_000, ct);
            if (r.Cod == 204) continue;   // nicio comandă cât a ținut cererea
            if (r.Cod != 200) return r;
            var c = JsonCititor.Obiect(Encoding.UTF8.GetString(r.Date));
            string fel = JsonCititor.Text(c, "fel"), parametri = JsonCititor.Text(c, "parametri");
            string? rezultat = null, eroare = null;
            try
            {
                // coborârea: șablonul din cont ajunge întâi într-un fișier temporar
                if (fel == "_sablon_deschide") parametri = await Coboara(parametri, ct);
                rezultat = await Executor.Ruleaza(fel, parametri);
                // urcarea: cu acordul omului, fișierul .dwt pleacă în cont
                if (fel == "sablon_urca") rezultat = await Urca(sesiune, rezultat, parametri, ct);
            }
            catch (Exception e) { eroare = e.Message; }
            var w = Cu(sesiune).Text("id", JsonCititor.Text(c, "id"));
            if (rezultat != null) w.Cheie("rezultat").Brut(rezultat); else w.Text("eroare", eroare);
            await Trimite("POST", "/archicad/rezultat", w.GataObiect().ToString(), 30_000, ct);
        }
    }

    /// <summary>Descarcă șablonul de la `descarca` (o cale a serviciului) pentru _sablon_deschide, ca `temp`.</summary>
    private static async Task<string> Coboara(string parametri, CancellationToken ct)
    {
        var p = JsonCititor.Obiect(parametri);
        var (cod, date) = await Trimite("GET", JsonCititor.Text(p, "descarca"), null, 180_000, ct);
        if (cod != 200 || date.Length == 0) throw new InvalidOperationException($"sablonul nu s-a descarcat (răspuns {cod})");
        string temp = Path.Combine(Path.GetTempPath(), "BriveTro-sablon-" + Guid.NewGuid().ToString("N") + ".dwt");
        File.WriteAllBytes(temp, date);
        return new JsonScriitor().Obiect().Text("temp", temp).Text("nume", JsonCititor.Text(p, "nume")).GataObiect().ToString();
    }

    /// <summary>Cu `de_trimis` (omul a zis da), fișierul .dwt pleacă în cont; altfel răspunsul rămâne.</summary>
    private static async Task<string> Urca(string sesiune, string rezultat, string parametri, CancellationToken ct)
    {
        var r = JsonCititor.Obiect(rezultat);
        if (JsonCititor.Bool(r, "de_trimis") != true) return rezultat;
        string nume = JsonCititor.Text(r, "nume_fisier");
        byte[] date = SablonDwt.Citeste(JsonCititor.Text(r, "cale"));
        var (cod, _) = await Trimite("POST", "/archicad/sablon?sesiune=" + Uri.EscapeDataString(sesiune) + "&nume=" +
            Uri.EscapeDataString(nume) + "&eticheta=" + Uri.EscapeDataString(JsonCititor.Text(JsonCititor.Obiect(parametri), "nume")),
            date, 600_000, ct);
        if (cod != 200) throw new InvalidOperationException($"serviciul n-a primit sablonul (răspuns {cod})");
        return new JsonScriitor().Obiect().Bool("trimis", true).Text("nume_fisier", nume).Intreg("octeti", date.Length).GataObiect().ToString();
    }

    /// <summary>Cererea cu cheia în antet. Cod -1: nu e cheie; 0: fără legătură ori prea lent.</summary>
    private static async Task<(int Cod, byte[] Date)> Trimite(string metoda, string cale, object? corp, int ms,
        CancellationToken ct = default)
    {
        string cheie = Cheie.Citeste();
        if (cheie.Length == 0) return (-1, new byte[0]);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ms);
            using var cerere = new HttpRequestMessage(new HttpMethod(metoda), Adresa + cale);
            cerere.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cheie);
            if (corp is string json) cerere.Content = new StringContent(json, Encoding.UTF8, "application/json");
            else if (corp is byte[] octeti) cerere.Content = new ByteArrayContent(octeti);
            using var r = await Http.SendAsync(cerere, cts.Token).ConfigureAwait(false);
            return ((int)r.StatusCode, await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
        }
        catch (Exception) { return (0, new byte[0]); }
    }

    private static string Salut() =>
        new JsonScriitor().Obiect().Text("addin", "0.7.2").Text("autocad", VersiuneAutoCad)
            .Text("proiect", _proiect).Text("cale", _cale).Text("dosar", _dosar.Length > 0 ? _dosar : null)
            .GataObiect().ToString();

    private static JsonScriitor Cu(string sesiune) => new JsonScriitor().Obiect().Text("sesiune", sesiune);

    /// <summary>Trimite fără să aștepte răspunsul; doar cu sesiunea deschisă.</summary>
    private static void Anunta(string cale, Func<JsonScriitor, JsonScriitor> corp)
    {
        string sesiune = _sesiune;
        if (sesiune.Length > 0)
            Task.Run(() => Trimite("POST", cale, corp(Cu(sesiune)).GataObiect().ToString(), 10_000));
    }

    /// <summary>Starea nouă (scrisă în jurnal), doar dacă legătura n-a fost oprită între timp.</summary>
    private static void Pune(CancellationToken ct, string stare, string sesiune)
    {
        lock (Lacat)
        {
            if (ct.IsCancellationRequested) return;
            if (stare != _stare) Jurnal.Scrie("legatura: " + stare);
            _stare = stare;
            _sesiune = sesiune;
        }
    }
}
