using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace BriveTro.AutoCad;

/// <summary>
/// Un plan: ce va face AI-ul, în cuvintele omului. Omul îl aprobă O DATĂ, în chat. Atunci
/// AI-ul face singur ce s-a aprobat, fără să-i mai ceară voie de fiecare dată.
/// </summary>
/// <remarks>
/// Regulile:
///  — aprobarea se dă doar în chat, pe o propunere care expiră după câteva minute;
///  — planul are un titlu în cuvinte, pașii, tipurile permise și un plafon de operații;
///  — expiră: 30 de minute implicit, 120 tavan; AI-ul îl poate închide singur mai devreme;
///  — nu se pot șterge entități sub un plan: ștergerea cere mereu confirmarea omului;
///  — omul îl poate opri oricând.
/// O singură stare, „planul activ”: câte un plan o dată. Unul nou îl înlocuiește pe cel vechi.
/// </remarks>
internal static class Plan
{
    /// <summary>
    /// Only one plan is active at a time. A new approval replaces it, and it is cleared when it
    /// expires, is closed or is stopped.
    /// </summary>
    private static Stare? _activ;
    /// <summary>
    /// Pending proposals, keyed by their short id, with the data to start from, an expiry in UTC
    /// and the drawing they were made for.
    /// </summary>
    private static readonly Dictionary<string, (Dictionary<string, object?> Date, DateTime Exp, string Desen)> Propuneri = new();

    /// <summary>Tipurile de lucru cu numele lor bun de vorbit omului.</summary>
    internal static readonly Dictionary<string, string> Tipuri = new(StringComparer.Ordinal)
    {
        ["strat"] = "mutarea entităților pe alt strat",
        ["strat_nou"] = "straturi noi",
        ["strat_stare"] = "pornirea, înghețarea și blocarea straturilor",
        ["text"] = "schimbarea textelor",
        ["text_nou"] = "texte noi",
        ["atribut"] = "câmpurile blocurilor (cartușul)",
        ["polilinie"] = "polilinii noi",
        ["linie"] = "linii noi",
        ["bloc"] = "blocuri inserate",
        ["muta"] = "mutarea și rotirea entităților",
        ["hasura"] = "hașuri noi",
        ["cota"] = "cote noi",
        ["cartus"] = "cartușul",
        ["plansa"] = "planșe noi",
        ["desen"] = "desene (viewport-uri) pe planșe",
        ["cartus_completeaza"] = "câmpurile cartușului",
        ["cerc"] = "cercuri",
        ["arc"] = "arce",
        ["dreptunghi"] = "dreptunghiuri",
        ["paralela"] = "paralele (offset)",
        ["copiaza"] = "copii",
        ["multiplica"] = "copii în șir",
        ["oglindeste"] = "oglindiri",
        ["roteste"] = "rotiri",
        ["scaleaza"] = "scalări",
        ["setare"] = "setările desenului",
        ["pereti"] = "pereți",
        ["usa"] = "uși",
        ["fereastra"] = "ferestre",
        ["incapere"] = "încăperi",
        ["scara_forma"] = "scări",
        ["gol_placa"] = "golurile din placă",
        ["text_schita"] = "titlurile etajelor",
        ["lant_cote"] = "lanțuri de cote",
        ["cota_nivel"] = "cote de nivel",
        ["mleader"] = "texte cu linii de indicație",
        ["mtext"] = "texte pe mai multe rânduri",
        ["tabel"] = "tabele",
    };

    /// <summary>AI-ul propune un plan; omul vede și aprobă în chat.</summary>
    public static string Propune(Document doc, Dictionary<string, object?>? p)
    {
        // A call with `propunere` approves an earlier proposal. Without it, the call creates a new
        // proposal and starts nothing.
        var numePropunere = JsonCititor.Text(p, "propunere");
        if (!string.IsNullOrEmpty(numePropunere))
        {
            // Approval is accepted only when `acord` is exactly "chat".
            if (JsonCititor.Text(p, "acord") != "chat")
                throw new InvalidOperationException("planul se aproba doar in chat");
            (Dictionary<string, object?> Date, DateTime Exp, string Desen) pr;
            lock (Propuneri)
            {
                // The check and the removal happen under one lock, so a proposal can start a plan
                // at most once. An expired or unknown id is rejected.
                if (!Propuneri.TryGetValue(numePropunere, out pr) || pr.Exp < DateTime.UtcNow)
                    throw new InvalidOperationException("propunerea de plan " + numePropunere + " nu mai e valabila; propune din nou");
                Propuneri.Remove(numePropunere);
            }
            // The proposal has already been removed here, so a drawing mismatch means proposing
            // again.
            if (pr.Desen != doc.Name)
                throw new InvalidOperationException("planul e pentru alt desen decit cel deschis acum");
            // The stored data goes through Citeste again when the plan starts, so the same limits
            // apply at approval.
            return Porneste(doc, pr.Date);
        }

        // O propunere de plan expiră sigur. Un plan neaprobat nu face nimic.
        var (text, _, _, _, _) = Citeste(p);
        var id = Guid.NewGuid().ToString("N")[..8];
        lock (Propuneri)
        {
            // Expired proposals are purged on each new proposal, so abandoned ones do not pile up.
            foreach (var idExpirat in Propuneri.Where(z => z.Value.Exp < DateTime.UtcNow).Select(z => z.Key).ToList())
                Propuneri.Remove(idExpirat);
            Propuneri[id] = (p ?? new Dictionary<string, object?>(), DateTime.UtcNow.AddMinutes(ValabilaMinute), doc.Name);
        }
        Jurnal.Scrie("plan: propunere " + id);
        return new JsonScriitor().Obiect()
            .Bool("aprobat", false).Text("propunere", id)
            .Intreg("valabila_minute", ValabilaMinute).Text("text_pentru_om", text)
        .GataObiect().ToString();
    }

    /// <summary>
    /// Citește și validează un plan. Întoarce textul pentru om, titlul, tipurile, plafonul
    /// și minutele. Refolosit la pornire, ca să se aplice aceleași reguli.
    /// </summary>
    private static (string Text, string Titlu, HashSet<string> Tipuri, int MaxElemente, int Minute) Citeste(Dictionary<string, object?>? p)
    {
        var titlu = Taie(JsonCititor.Text(p, "titlu"), MinuteLimita);
        var cererea = Taie(JsonCititor.Text(p, "cererea_omului"), 300);
        if (titlu.Length == 0)
            throw new ArgumentException("planul are nevoie de `titlu`");
        if (cererea.Length == 0)
            throw new ArgumentException("planul are nevoie de `cererea_omului`: ce a cerut omul, cuvant cu cuvant");

        // Only non-blank string entries count as steps. Other values in the list are dropped.
        var pasi = p != null && p.TryGetValue("pasi", out var po) && po is List<object?> pl
            ? pl.OfType<string>().Where(x => x.Trim().Length > 0).Select(x => Taie(x, MaxElementeLimita)).ToList()
            : new List<string>();
        if (pasi.Count == 0)
            throw new ArgumentException("planul are nevoie de `pasi`: ce vei face, pe rind, in cuvinte pentru om");

        var tipuri = new HashSet<string>();
        foreach (var x in (p != null && p.TryGetValue("tipuri", out var to) && to is List<object?> tl
            ? tl.OfType<string>() : Enumerable.Empty<string>()))
        {
            // Deletion is rejected before the unknown-type check, so the message points to the
            // separate route. Repeated types collapse in the set.
            if (x == "sterge")
                throw new ArgumentException("stergerea nu intra intr-un plan: cere-o separat, cu `modifica`");
            if (!Tipuri.ContainsKey(x))
                throw new ArgumentException("tip necunoscut in plan: " + x + " (merg: " + string.Join(", ", Tipuri.Keys) + ")");
            tipuri.Add(x);
        }
        if (tipuri.Count == 0)
            throw new ArgumentException("planul are nevoie de `tipuri`");

        // Clamped to 1..200, with a default of 50. For example, 0 becomes 1 and 500 becomes 200.
        var max = Math.Max(1, Math.Min(JsonCititor.Intreg(p, "max_elemente") ?? MaxElementeImplicit, MaxElementeLimita));
        // Clamped to 1..120 minutes, with a default of 30.
        var minute = Math.Max(1, Math.Min(JsonCititor.Intreg(p, "minute") ?? MinuteImplicit, MinuteLimita));

        // Textul pentru om: ce a cerut, pașii, ce poate face și câte operații are planul.
        var text = "AI-ul propune un plan: „" + titlu + "”\n"
                 + "Ce ai cerut: „" + cererea + "”\n\n"
                 + "Pașii:\n";
        // At most 12 steps are listed. With 15 steps, 12 are shown, followed by "... și încă 3".
        for (var i = 0; i < pasi.Count && i < 12; i++) text += "  " + (i + 1) + ". " + pasi[i] + "\n";
        if (pasi.Count > 12) text += "  ... și încă " + (pasi.Count - 12) + "\n";
        text += "\nCât timp planul e activ, AI-ul face fără să te mai întrebe:\n"
              + "  • " + string.Join(", ", tipuri.Select(t => Tipuri[t])) + "\n"
              + "  • cel mult " + max + " operații, timp de " + minute + " minute\n";
        text += "\nCe iese din plan te întreabă din nou. Ștergerile cer mereu "
              + "confirmarea ta. Fiecare pas se anulează cu Ctrl+Z (U) în AutoCAD.";
        return (text, titlu, tipuri, max, minute);
    }

    /// <summary>Pornește planul aprobat și întoarce JSON-ul spus AI-ului.</summary>
    private static string Porneste(Document doc, Dictionary<string, object?>? p)
    {
        var (_, titlu, tipuri, max, minute) = Citeste(p);

        // The replaced plan is only logged. Its counts do not carry over to the new one.
        if (_activ != null)
            Jurnal.Scrie("plan " + _activ.Id + ": inlocuit de un plan nou");
        _activ = new Stare
        {
            Id = "p" + Guid.NewGuid().ToString("N")[..12],
            Titlu = titlu,
            Tipuri = tipuri,
            MaxElemente = max,
            Expira = DateTime.UtcNow.AddMinutes(minute),
            Desen = doc.Name,
        };
        Jurnal.Scrie("plan " + _activ.Id + ": aprobat in chat (" + tipuri.Count + " tipuri, " + max + " operatii, " + minute + " minute)");
        Bulina.Anunta("Plan aprobat: „" + titlu + "”, " + minute + " minute. Îl oprești cu ARCHASTARE.");
        var raspuns = new JsonScriitor().Obiect().Bool("aprobat", true).Text("plan", _activ.Id)
            .Intreg("minute", minute).Intreg("max_elemente", max)
            .Cheie("tipuri").Lista();
        foreach (var t in tipuri) raspuns.Text(t);
        return raspuns.GataLista().GataObiect().ToString();
    }

    /// <summary>Spune dacă planul activ acoperă operațiile cerute; dacă nu, dă motivul.</summary>
    internal static bool Acopera(Document doc, string id, IList<string> tipuri, out string motiv)
    {
        motiv = null;
        // An expired plan is cleared here, on the first check after its deadline, and the expiry
        // is logged once.
        if (_activ != null && DateTime.UtcNow >= _activ.Expira)
        {
            Jurnal.Scrie("plan " + _activ.Id + ": a expirat (" + _activ.Folosite + " operatii, " + _activ.Pasi + " pasi)");
            _activ = null;
            motiv = "planul aprobat a expirat";
            return false;
        }
        // The id and the drawing must both match, so a plan cannot be used from another document.
        if (_activ == null || _activ.Id != id || _activ.Desen != doc.Name)
        {
            motiv = "planul nu mai e activ";
            return false;
        }
        foreach (var t in tipuri)
        {
            if (t == "sterge")
            {
                motiv = "ștergerea cere mereu confirmarea ta";
                return false;
            }
            if (!_activ.Tipuri.Contains(t))
            {
                motiv = (Tipuri.TryGetValue(t, out var n) ? n : t) + " nu erau în plan";
                return false;
            }
        }
        // Each entry in `tipuri` counts as one operation. With a limit of 50, 48 used and 3
        // requested, 51 > 50 is refused.
        if (_activ.Folosite + tipuri.Count > _activ.MaxElemente)
        {
            motiv = "s-ar depăși cele " + _activ.MaxElemente + " operații aprobate";
            return false;
        }
        return true;
    }

    /// <summary>Numără operațiile și pașii făcuți sub planul aprobat.</summary>
    internal static void Numara(string id, int operatii)
    {
        // Calls with a stale id are ignored. Each call adds `operatii` to the total and counts as
        // one step.
        if (_activ != null && _activ.Id == id)
        {
            _activ.Folosite += operatii;
            _activ.Pasi++;
        }
    }

    /// <summary>AI-ul închide singur planul, când a terminat.</summary>
    public static string Incheie(Dictionary<string, object?>? p)
    {
        var id = JsonCititor.Text(p, "plan");
        // An expired plan is reported as inactive but is not cleared here.
        if (_activ == null || _activ.Id != id || DateTime.UtcNow >= _activ.Expira)
            return new JsonScriitor().Obiect().Bool("incheiat", false)
                .Text("motiv", "planul nu mai e activ (s-a incheiat, a expirat sau omul l-a oprit)").GataObiect().ToString();
        var s = _activ;
        _activ = null;
        Jurnal.Scrie("plan " + s.Id + ": incheiat de AI (" + s.Folosite + " operatii, " + s.Pasi + " pasi)");
        Bulina.Anunta("Planul „" + s.Titlu + "” s-a încheiat: " + s.Pasi + " pași, " + s.Folosite + " operații.");
        return new JsonScriitor().Obiect().Bool("incheiat", true)
            .Intreg("elemente_folosite", s.Folosite).Intreg("pasi_facuti", s.Pasi).GataObiect().ToString();
    }

    /// <summary>Gata de afișat: ce plan e, cum merge. Gol dacă nu e nici un plan.</summary>
    internal static string Descriere()
    {
        var s = _activ;
        if (s == null || DateTime.UtcNow >= s.Expira) return "";
        // The remaining time is rounded down, then one is added. 4.5 minutes left shows 5, and an
        // active plan never shows 0.
        var mins = (int)(s.Expira - DateTime.UtcNow).TotalMinutes + 1;
        return "„" + s.Titlu + "”: " + s.Pasi + " pași făcuți, " + s.Folosite + " din " + s.MaxElemente + " operații, mai are " + mins + " minute.";
    }

    /// <summary>Omul îl oprește din chat.</summary>
    internal static bool Opreste()
    {
        // The return value is true only if an unexpired plan was running. An expired one is
        // cleared without being logged.
        var era = _activ != null && DateTime.UtcNow < _activ.Expira;
        if (era)
            Jurnal.Scrie("plan " + _activ!.Id + ": oprit de om (" + _activ.Folosite + " operatii, " + _activ.Pasi + " pasi)");
        _activ = null;
        return era;
    }

    /// <summary>Taie textul la `max` caractere.</summary>
    private static string Taie(string s, int max)
    {
        // Null becomes empty. The added ellipsis makes a cut result one character longer than
        // `max`.
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max] + "…";
    }

    private const int MaxElementeImplicit = 50;
    private const int MaxElementeLimita = 200;
    private const int MinuteImplicit = 30;
    private const int MinuteLimita = 120;
    private const int ValabilaMinute = 10;

    private sealed class Stare
    {
        public string Id = "", Titlu = "", Desen = "";
        public HashSet<string> Tipuri = new();
        /// <summary>
        /// Folosite sums the operations passed to Numara, and Pasi counts the Numara calls.
        /// </summary>
        public int MaxElemente, Folosite, Pasi;
        public DateTime Expira;
    }
}
