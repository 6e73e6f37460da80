using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BriveTro.AutoCad;

/// <summary>
/// Harta online sub desen (GEOMAPMODE): aeriană, de drumuri, hibridă sau oprită. Cere desenului
/// o locație geografică (CGEOCS).
/// </summary>
internal static class HartaSub
{
    /// <summary>În ordinea valorilor GEOMAPMODE: 0 oprit, 1 aerian, 2 drum, 3 hibrid.</summary>
    private static readonly string[] Moduri = { "oprit", "aerian", "drum", "hibrid" };

    public static string Executa(Document doc, Dictionary<string, object> p)
    {
        string mod = JsonCititor.Text(p, "mod").Trim().ToLowerInvariant();
        int n = Array.IndexOf(Moduri, mod);
        if (n < 0) throw new ArgumentException("mod necunoscut „" + mod + "” (merg: aerian, drum, hibrid, oprit)");
        // Without a location the map has nowhere to sit; turning it off is always allowed.
        string geo = Convert.ToString(Application.GetSystemVariable("CGEOCS")) ?? "";
        if (n > 0 && geo.Trim().Length == 0)
            throw new InvalidOperationException("desenul n-are locatie geografica: pune-o intai cu unealta „geolocatie” (comanda unealta), apoi cere harta");
        Application.SetSystemVariable("GEOMAPMODE", n);
        int acum = Convert.ToInt32(Application.GetSystemVariable("GEOMAPMODE"));
        Jurnal.Scrie("harta_sub: " + mod + " in " + doc.Name);
        return new JsonScriitor().Obiect().Text("harta", Moduri[acum]).Intreg("geomapmode", acum).GataObiect().ToString();
    }
}
