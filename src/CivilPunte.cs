/*
 * Forwards Civil 3D-only commands to a separately shipped assembly loaded by reflection. Executa
 * first rejects plain AutoCAD hosts. It then loads the assembly from the folder of this add-in
 * once and caches the static Executa method it finds. Each call invokes that method with the
 * document, command name and raw parameter string, and exceptions thrown inside it reach the
 * caller in their own form.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

namespace BriveTro.AutoCad;

/// <summary>
/// Comenzile pentru Civil 3D stau într-un DLL separat — BriveTro.Civil.dll — care
/// se încarcă prin reflecție numai pe Civil 3D.
/// </summary>
internal static class CivilPunte
{
    /// <summary>
    /// Null until the first successful load and lookup; after that every call reuses it.
    /// </summary>
    private static MethodInfo? _executa;

    /// <summary>Felurile acestea există numai pe Civil 3D — pe AutoCAD simplu ajung eroare.</summary>
    public static readonly string[] Comenzi =
    {
        "cogo", "grupuri_puncte", "parcele", "suprafete_teren", "aliniamente",
    };

    /// <summary>
    /// Either marker is enough: the Civil 3D managed assembly is already loaded, or the process was
    /// started with the Civil 3D product switch.
    /// </summary>
    public static bool EsteCivil =>
        AppDomain.CurrentDomain.GetAssemblies()
            .Any(a => string.Equals(a.GetName().Name, "AeccDbMgd", StringComparison.OrdinalIgnoreCase))
        || Environment.CommandLine.IndexOf("/product C3D", StringComparison.OrdinalIgnoreCase) >= 0;

    public static string Executa(Document doc, string fel, string parametri)
    {
        if (!EsteCivil)
            throw new ArgumentException(
                "comanda „" + fel + "” e doar pentru Civil 3D, iar acesta e AutoCAD simplu");

        if (_executa == null)
        {
            string dir = Path.GetDirectoryName(typeof(CivilPunte).Assembly.Location) ?? "";
            string cale = Path.Combine(dir, "BriveTro.Civil.dll");
            if (!File.Exists(cale))
                throw new InvalidOperationException("lipseste BriveTro.Civil.dll din pachetul add-in-ului");
            Assembly a = Assembly.LoadFrom(cale);
            // Passing true makes GetType throw when the type is missing instead of returning null.
            Type t = a.GetType("BriveTro.Civil.Civil", true)!;
            _executa = t.GetMethod("Executa", BindingFlags.Public | BindingFlags.Static) ??
                throw new InvalidOperationException("BriveTro.Civil.dll n-are Civil.Executa");
        }
        try
        {
            return (string)_executa.Invoke(null, new object[] { doc, fel, parametri })!;
        }
        catch (TargetInvocationException te) when (te.InnerException != null)
        {
            // Rethrowing the inner exception makes errors from the Civil assembly look like any
            // other command error, not a TargetInvocationException.
            throw te.InnerException;
        }
    }
}
