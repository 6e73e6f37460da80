/*
 * Runs service commands through Proba.Executa as they would arrive over the link, and checks
 * Legatura's states. Stare and CuMediu run code with a given server and key; Stare also restarts
 * the link and polls Legatura.Stare until the expected text appears. The refused-key test starts
 * Serviciu.exe on a free port and waits for its first output line before talking to it. It kills
 * the process in finally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;

namespace BriveTro.AutoCad.Tests;

/// <summary>Comenzile serviciului prin Executor, ca de la legătură, și stările legăturii.</summary>
public class LegaturaTests
{
    [Fact]
    public void Citire_IntoarceJsonul()
    {
        Proba.Desen();
        Assert.Equal("0", JsonCititor.Text(Proba.Json(Proba.Executa("straturi", "{}")), "strat_curent"));
    }

    [Fact]
    public void Modifica_PropunereaAcceptataInChat_SeAplicaInComanda()
    {
        Proba.Desen();
        // modifica only proposes and returns an id; Accepta applies it, and the reply reports
        // "chat" as the consent.
        string id = JsonCititor.Text(Proba.Json(Proba.Executa("modifica",
            "{\"operatii\":[{\"tip\":\"strat_nou\",\"nume\":\"PROBA\"}]}")), "propunere");
        var o = Accepta(id);
        Assert.True(JsonCititor.Bool(o, "modificat"));
        Assert.Equal("chat", JsonCititor.Text(o, "acord"));
        Assert.Contains("\"PROBA\"", Proba.Executa("straturi", "{}"));
    }

    [Fact]
    public void FelNecunoscut_DaEroarea()
    {
        Proba.Desen();
        Assert.Contains("nu e cunoscuta", Eroare(() => Proba.Executa("xyz", "{}")));
    }

    [Fact]
    public void FaraCheie() => Stare("http://127.0.0.1:" + PortLiber(), null, "fără cheie");

    [Fact]
    public void FaraLegatura()
    {
        Stare("http://127.0.0.1:" + PortLiber(), "mx_proba_123456", "fără legătură");
        CuMediu("http://127.0.0.1:" + PortLiber(), "mx_proba_123456", () =>
        {
            // Nothing listens on the port, so CereCuCheia reports Cod 0 with an empty body instead
            // of throwing.
            var r = Legatura.CereCuCheia("POST", "/archicad/jeton-asistent", "{}", 10_000);
            Assert.Equal(0, r.Cod);
            Assert.Equal("", r.Corp);
        });
    }

    [Fact]
    public async Task CheieRefuzata_DeServiciulDeProba()
    {
        int port = PortLiber();
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Serviciu.exe");
        // Under Mono the exe runs through the mono runtime with its path as the first argument;
        // either way the port is the last argument.
        bool mono = Type.GetType("Mono.Runtime") != null;
        using var p = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + port)
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            var pornit = p.StandardOutput.ReadLineAsync();   // prima linie: asculta
            // WhenAny returns the read task only if a line arrived within 10 s; if the delay wins,
            // Assert.Same fails.
            Assert.Same(pornit, await Task.WhenAny(pornit, Task.Delay(10_000)));
            Stare("http://127.0.0.1:" + port, "mx_proba_123456", "refuzat cheia (401)");
            // cererile paletei și ale actualizării: codul HTTP și corpul refuzului; fără cheie -1
            CuMediu("http://127.0.0.1:" + port, "mx_proba_123456", () =>
            {
                var r = Legatura.CereCuCheia("POST", "/archicad/jeton-asistent", "{}", 10_000);
                Assert.Equal(401, r.Cod);
                Assert.Equal("cheie", JsonCititor.Text(Proba.Json(r.Corp), "eroare"));
                // Against the same refusing service, DescarcaCuCheia gives null rather than an
                // HTTP code.
                Assert.Null(Legatura.DescarcaCuCheia("/archicad/actualizare", 10_000));
            });
            // With no key, CereCuCheia returns Cod -1, unlike the 401 above.
            CuMediu("http://127.0.0.1:" + port, null, () => Assert.Equal(-1, Legatura.CereCuCheia("POST", "/archicad/jeton-asistent", "{}", 10_000).Cod));
        }
        finally { p.Kill(); }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, which is read and then released for
    /// the test to use.
    /// </summary>
    private static int PortLiber()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Repornește legătura cu serverul și cheia de probă date, într-o casă (HOME) fără cheie
    /// salvată; așteaptă starea cel mult 10 s.</summary>
    private static void Stare(string server, string? cheie, string asteptata) => CuMediu(server, cheie, () =>
    {
        try
        {
            // Stops before starting so that Porneste begins from a clean link. The finally stops
            // it again so the link does not outlive the test. The loop polls every 50 ms for up to
            // 10 s, and the assert then reports the last state.
            Legatura.Opreste(curta: true);
            Legatura.Porneste();
            for (var t = Stopwatch.StartNew(); !Legatura.Stare.Contains(asteptata) && t.ElapsedMilliseconds < 10_000;)
                Thread.Sleep(50);
            Assert.Contains(asteptata, Legatura.Stare);
        }
        finally { Legatura.Opreste(curta: true); }
    });
}
