using Xunit;

namespace BriveTro.AutoCad.Tests;

// Issue 8: the key in the Credential Manager stand-in (stubs/credentiale), kept under a temp HOME.
public class CheieTests
{
    static void CuMediu(string? server, string? proba, Action a)
    {
        string?[] vechi = { Environment.GetEnvironmentVariable("HOME"), Environment.GetEnvironmentVariable("DALTELOR_SERVER"), Environment.GetEnvironmentVariable("DALTELOR_CHEIE_PROBA") };
        Environment.SetEnvironmentVariable("HOME", Proba.Dosar());
        Environment.SetEnvironmentVariable("DALTELOR_SERVER", server);
        Environment.SetEnvironmentVariable("DALTELOR_CHEIE_PROBA", proba);
        try { a(); }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", vechi[0]);
            Environment.SetEnvironmentVariable("DALTELOR_SERVER", vechi[1]);
            Environment.SetEnvironmentVariable("DALTELOR_CHEIE_PROBA", vechi[2]);
        }
    }

    [Fact]
    public void ScrieCitesteSterge() => CuMediu(null, null, () =>
    {
        Assert.Equal("", Cheie.Citeste());
        Assert.True(Cheie.Scrie("mx_0123456789abcdef"));
        Assert.Equal("mx_0123456789abcdef", Cheie.Citeste());
        Cheie.Sterge();
        Assert.Equal("", Cheie.Citeste());
    });

    [Fact]
    public void CheiaDeProbaDoarCuServerulDeProba()
    {
        CuMediu(null, " mx_proba_cheie1 ", () =>
        {
            Cheie.Scrie("mx_salvata_12345");
            Assert.Equal("mx_salvata_12345", Cheie.Citeste());
        });
        CuMediu("http://127.0.0.1:1", " mx_proba_cheie1 ", () => Assert.Equal("mx_proba_cheie1", Cheie.Citeste()));
    }

    [Fact]
    public void DinTextIaCheiaDinLink()
    {
        Assert.Equal("mx_0123456789ab", Cheie.DinText(" https://serviciu.example/mcp/mx_0123456789ab/sse?x=1 "));
        Assert.Equal("mx_0123456789ab", Cheie.DinText("mx_0123456789ab"));
    }
}
