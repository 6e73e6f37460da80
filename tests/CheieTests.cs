/*
 * Tests saving, reading and deleting with Cheie, and which key wins when CuMediu supplies a test
 * key. With no server address the stored key is returned. With a loopback server the supplied key
 * is returned, trimmed of its spaces.
 */
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;

namespace BriveTro.AutoCad.Tests;

/// <summary>Cheia în stand-in-ul Credential Manager (stubs/credentiale), ținută într-o casă (HOME) temporară.</summary>
public class CheieTests
{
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
        // DinText takes the key segment out of a pasted service link and drops the surrounding
        // spaces, the path and the query. A bare key comes back unchanged.
        Assert.Equal("mx_0123456789ab", Cheie.DinText(" https://serviciu.example/mcp/mx_0123456789ab/sse?x=1 "));
        Assert.Equal("mx_0123456789ab", Cheie.DinText("mx_0123456789ab"));
    }
}
