/*
 * Tests the add-in's life cycle through the test helpers. The project name the connection reports
 * follows the active drawing and is empty once every document is closed. After Gazda.Termina,
 * commands are refused until Gazda.Incarca loads the assembly again.
 */
using Autodesk.AutoCAD.ApplicationServices;
using AutoCadGazda;
using Xunit;

namespace BriveTro.AutoCad.Tests;

/// <summary>Pornirea și oprirea add-in-ului (Aplicatia) și desenul curent pe care îl află legătura.</summary>
public class AplicatiaTests
{
    [Fact]
    public void ProiectulCurent_UrmeazaDesenulActivSiInchidereaUltimului()
    {
        string cale = Path.Combine(Proba.Dosar(), "Casa Pop.dxf");
        File.Copy(Proba.Sursa(), cale);
        Proba.Deschide(cale);
        Assert.Equal("Casa Pop", Legatura.Proiect);
        Proba.Desen();
        Assert.Equal("(desen nesalvat)", Legatura.Proiect);
        Proba.PeFir(() =>
        {
            // ToList copies the open documents first, because closing a document removes it from
            // DocumentManager while the loop is still running.
            foreach (var d in Application.DocumentManager.Cast<Document>().ToList()) d.CloseAndDiscard();
        });
        Assert.Equal("", Legatura.Proiect);
    }

    [Fact]
    public void Oprirea_NuMaiPrimesteComenzi_IarRepornireaDa()
    {
        Proba.Desen();
        // The finally below reloads the add-in even if an assertion fails. Without it, every later
        // test would find a stopped add-in.
        Gazda.Termina();
        try
        {
            Assert.Contains("nu primeste comenzi", Proba.Eroare(() => Proba.Executa("context", "{}")));
            Assert.EndsWith(" oprire", File.ReadAllLines(Jurnal.Cale).Last());
            Assert.StartsWith("oprită", Legatura.Stare);
        }
        finally { Gazda.Incarca(typeof(Comenzi).Assembly.Location); }
        Assert.Contains("\"strat_curent\":\"0\"", Proba.Executa("context", "{}"));
    }
}
