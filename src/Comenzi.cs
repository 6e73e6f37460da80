/*
 * Dispatches each add-in command by name to the class that handles it and returns that handler's
 * string result. The parameters are parsed once into a dictionary. Three document and template
 * commands run before any drawing is required. Every other command needs an active drawing and
 * runs while that drawing is locked. Civil 3D commands are checked before the switch and receive
 * the unparsed parameter string instead of the dictionary. Errors from bad JSON, unknown names or
 * a missing drawing come out as ArgumentException or InvalidOperationException, with their text in
 * Romanian.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BriveTro.AutoCad;

/// <summary>
/// Pragul de comenzi al add-in-ului: fiecare fel de comandă ajunge la clasa care
/// îl tratează. Comenzile de documente (deschide şi celelalte) nu cer desen deschis.
/// </summary>
internal static class Comenzi
{
    public static string Executa(string fel, string parametri)
    {
        Dictionary<string, object> obj;
        try
        {
            // A null or empty parameter string is read as "{}", so handlers always get a
            // dictionary, possibly empty.
            obj = JsonCititor.Obiect(string.IsNullOrEmpty(parametri) ? "{}" : parametri);
        }
        catch (FormatException)
        {
            // A JSON parse failure is reported as ArgumentException, the same type used for an
            // unknown command.
            throw new ArgumentException("parametrii comenzii nu sint JSON valid");
        }

        // Comenzile de documente pot să vină înaintea primului document.
        if (fel == "deschide")
            return Fisiere.Deschide(obj);
        if (fel == "sablon_urca")
            return SablonDwt.PregatesteUrcarea(obj);
        if (fel == "_sablon_deschide")
            return SablonDwt.DeschideDescarcat(obj);

        // From here on a drawing is required, so all commands below fail with
        // InvalidOperationException when no document is active.
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) throw new InvalidOperationException("niciun desen deschis in AutoCAD");
        // The lock is held for the whole handler call and released by using even when the handler
        // throws.
        using (doc.LockDocument())
        {
            // Civil names are matched before the switch, so they never reach its cases and get the
            // raw parametri string rather than obj.
            if (Array.IndexOf(CivilPunte.Comenzi, fel) >= 0)
                return CivilPunte.Executa(doc, fel, parametri);   // restul e la BriveTro.Civil.dll
            switch (fel)
            {
                    case "context":
                        return Desen.Context(doc, obj);
                    case "straturi":
                        return Desen.Straturi(doc, obj);
                    case "blocuri":
                        return Desen.Blocuri(doc, obj);
                    case "polilinii":
                        return Desen.Polilinii(doc, obj);
                    case "texte":
                        return Desen.Texte(doc, obj);
                    case "cote":
                        return Desen.Cote(doc, obj);
                    case "layouturi":
                        return Desen.Layouturi(doc, obj);
                    case "planse_detalii":
                        return PlanseDetalii.Citeste(doc, obj);
                    case "setari":
                        return SetariDesen.Citeste(doc, obj);
                    case "selecteaza":
                        return Desen.Selecteaza(doc, obj);
                    case "ia_planse":
                        return Planse.IaPlanse(doc, obj);
                    case "marcheaza":
                        return Marcaje.Marcheaza(doc, obj);
                    case "sterge_marcaje":
                        // This case ignores both the document and the parameters and answers with
                        // fixed JSON.
                        Marcaje.Sterge();
                        return "{\"sters\":true}";
                    case "modifica":
                        return Modificari.Propune(doc, obj);
                    case "plan":
                        return Plan.Propune(doc, obj);
                    case "plan_incheie":
                        // Although only obj is passed, this command still needs an active drawing
                        // and its lock because it comes after that check.
                        return Plan.Incheie(obj);
                    case "fisiere":
                        return Fisiere.Cauta(doc, obj);
                    case "importa":
                        return Fisiere.Importa(doc, obj);
                    case "preferinte":
                        return Setari.Preferinte(doc);
                    case "atribute":
                        return Setari.Atribute(doc, obj);
                    case "unealta":
                        return Setari.Unealta(doc, obj);
                    case "cantitati":
                        return Desen.Cantitati(doc, obj);
                    case "linii":
                        return Desen.Linii(doc, obj);
                    case "arata":
                        return Desen.Arata(doc, obj);
                    case "texte_toate":
                        return Desen.TexteToate(doc, obj);
                    case "parcela":
                        return Parcele.Cauta(doc, obj);
                    case "desen_pdf":
                        return DesenPdf.Executa(doc, obj);
                    case "biblioteca":
                        // The library search also takes no document, yet it too waits for an
                        // active drawing.
                        return BibliotecaBlocuri.Cauta(obj);
                    case "harta_sub":
                        return HartaSub.Executa(doc, obj);
                        // Any other name, including a misspelled one, ends here with
                        // ArgumentException.
                        default:
                        throw new ArgumentException("comanda „" + fel +
                            "” nu e cunoscuta de add-in-ul AutoCAD 0.7.2");
            }
        }
    }
}
