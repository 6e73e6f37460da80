/*
 * Tests for the plan tool, which runs in three phases. A plan is proposed, then approved with chat
 * consent, then applied through modifica steps that name the plan, until plan_incheie closes it.
 * The main test shares one budget of three operations across those steps. Two lines are applied, a
 * step that would overflow is refused, one more line is applied, and closing then reports 3 used
 * over 2 steps. After closing, further steps are refused. The second test checks refusals at
 * proposal time and at approval time, including a proposal made stale by opening a new drawing.
 */
using Xunit;
using static BriveTro.AutoCad.Tests.Proba;

namespace BriveTro.AutoCad.Tests;

/// <summary>plan / plan_incheie și calea „plan” a lui modifica (Plan.cs, Modificari.PasInPlan).</summary>
public class PlanTests
{
    const string Cerere = """{"titlu":"Axe","cererea_omului":"fa axele","pasi":["liniile axelor"],"tipuri":["linie","strat_nou"],"max_elemente":3}""";

    /// <summary>
    /// Approval sends the proposal id back with acord "chat"; the refusal test below shows that
    /// approval without that field is rejected.
    /// </summary>
    static Dictionary<string, object?> Aproba(string id) => R("plan", "{\"propunere\":\"" + id + "\",\"acord\":\"chat\"}");

    /// <summary>
    /// Parses the raw result instead of going through R, so a step outside the plan can be read as
    /// data (modificat, in_afara_planului) rather than surfacing as an error.
    /// </summary>
    static Dictionary<string, object?> Pas(string plan, string operatii) =>
        Proba.Json(Proba.Executa("modifica", "{\"plan\":\"" + plan + "\",\"operatii\":" + operatii + "}"));

    /// <summary>
    /// Asserts that nothing was applied and returns the reason the step fell outside the plan.
    /// </summary>
    static string Motiv(string plan, string operatii)
    {
        var r = Pas(plan, operatii);
        Assert.False(JsonCititor.Bool(r, "modificat"));
        return JsonCititor.Text(r, "in_afara_planului");
    }

    const string Linie = """{"tip":"linie","x1":0,"y1":0,"x2":1,"y2":0}""";

    [Fact]
    public void PlanAprobat_AplicaDirectCeAcopera_RestulRamanPropuneri_PanaLaIncheiere()
    {
        // Starts from a fresh drawing so the line counts checked later include only this test's
        // lines.
        Proba.Desen();
        var p = R("plan", Cerere);
        Assert.False(JsonCititor.Bool(p, "aprobat"));
        Assert.Contains("cel mult 3 operații, timp de 30 minute", JsonCititor.Text(p, "text_pentru_om"));
        var a = Aproba(JsonCititor.Text(p, "propunere"));
        Assert.Equal("True linie,strat_nou 3", $"{a["aprobat"]} {string.Join(",", (List<object?>)a["tipuri"]!)} {a["max_elemente"]}");
        string plan = JsonCititor.Text(a, "plan");

        // Two lines in one step use 2 of the 3 approved operations.
        var r = Pas(plan, "[" + Linie + "," + Linie + "]");
        Assert.Equal("True plan True 2", $"{r["modificat"]} {r["acord"]} {r["in_plan"]} {r["facute"]}");
        // The handle of the first line is kept so a deletion inside the plan can be attempted.
        string h = H(r, 0)[0];
        Assert.Equal("cercuri nu erau în plan", Motiv(plan, """[{"tip":"cerc","x":0,"y":0,"raza":1}]"""));
        Assert.Equal("ștergerea cere mereu confirmarea ta", Motiv(plan, $$"""[{"tip":"sterge","handle":"{{h}}"}]"""));
        // Two more lines would make 4 > 3, so the whole step is refused; the count of 2 on the
        // next line confirms nothing was added.
        Assert.Equal("s-ar depăși cele 3 operații aprobate", Motiv(plan, "[" + Linie + "," + Linie + "]"));
        Assert.Equal(2, Linii().Count);
        // One line brings the total to exactly 3, which is still inside the plan.
        Assert.True(JsonCititor.Bool(Pas(plan, "[" + Linie + "]"), "in_plan"));

        var i = R("plan_incheie", "{\"plan\":\"" + plan + "\"}");
        // elemente_folosite counts operations (2 + 1); pasi_facuti counts only the accepted steps,
        // so refused steps are left out.
        Assert.Equal("True 3 2", $"{i["incheiat"]} {i["elemente_folosite"]} {i["pasi_facuti"]}");
        // Closing a plan that is already closed reports incheiat false.
        Assert.False(JsonCititor.Bool(R("plan_incheie", "{\"plan\":\"" + plan + "\"}"), "incheiat"));
        Assert.Equal("planul nu mai e activ", Motiv(plan, "[" + Linie + "]"));
        Assert.Equal(3, Linii().Count);
    }

    [Fact]
    public void Plan_Refuzuri_LaPropunereSiLaAprobare()
    {
        Proba.Desen();
        // An empty request is refused with a message naming the missing `titlu`.
        Assert.Contains("`titlu`", Eroare("plan", "{}"));
        // Listing sterge among the plan's types is refused at proposal, not at approval.
        Assert.Contains("stergerea nu intra intr-un plan", Eroare("plan", Cerere.Replace("\"strat_nou\"", "\"sterge\"")));
        string id = JsonCititor.Text(R("plan", Cerere), "propunere");
        Assert.Contains("doar in chat", Eroare("plan", "{\"propunere\":\"" + id + "\"}"));
        // A new drawing invalidates the proposal. The second approval gets a different message
        // than the first, so the proposal does not survive the first refusal.
        Proba.Desen();
        Assert.Contains("alt desen", Eroare(() => Aproba(id)));
        Assert.Contains("nu mai e valabila", Eroare(() => Aproba(id)));
    }
}
