/*
 * Validates one requested drawing operation, given as a parameter dictionary, and turns it into an
 * Op carrying a Romanian description for the user to confirm. Descrie reads the operation type,
 * checks the parameters and the drawing objects they point to, and fills Handles, Descriere and
 * sometimes Atentie. Apart from recording new layer names in _straturiNoi, the shown description
 * paths do not change the drawing. Types it does not handle itself go to the other Descrie*
 * helpers. Adauga is the step that really writes a new entity into the drawing, in the requested
 * space or the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows.ToolPalette;

namespace BriveTro.AutoCad;

internal static partial class Modificari {
    /// <summary>O operatie tradusa in limba romana.</summary>
    private static Op Descrie(Database db, Transaction tr, Dictionary<string, object?> p)
    {
        // Tip is trimmed and lower-cased, so " Strat " and "STRAT" both reach the "strat" case; P
        // keeps the raw parameters for the later steps that read them again.
        Op op = new Op { Tip = T(p, "tip").Trim().ToLowerInvariant(), P = p };
        switch (op.Tip)
        {
            case "strat":
                op.Handles = HandlesDin(p);
                string strat = Strat(db, tr, T(p, "strat"), true)!;
                // Each handle is resolved through Ent before the text is built, so a bad handle
                // stops the whole operation here; the returned entity is not used.
                foreach (string h in op.Handles) Ent(db, tr, h);
                op.Descriere = op.Handles.Count + " entitati mutate pe stratul „" + strat + "”";
                break;

            case "strat_nou":
                string numeS = T(p, "nume").Trim();
                if (numeS.Length == 0) throw new ArgumentException("lipseste `nume`");
                // The AutoCAD check throws on an invalid layer name; false means a vertical bar is
                // not accepted in the name.
                SymbolUtilityServices.ValidateSymbolName(numeS, false);
                // A layer that already exists is refused instead of being reused.
                if (Strat(db, tr, numeS, false) != null) throw new ArgumentException("stratul „" + numeS + "” exista deja");
                // The name is recorded only when the _straturiNoi collection exists; the
                // null-conditional call skips it otherwise.
                _straturiNoi?.Add(numeS);
                // The colour is only quoted, truncated to an integer, so 3.7 is shown as 3.
                op.Descriere = "Strat nou „" + numeS + "”" + (D(p, "culoare") is double cS ? ", culoarea " + (int)cS : "");
                break;

            case "strat_stare":
                string nume = Strat(db, tr, T(p, "nume"), true)!;
                List<string> pasi = new List<string>();
                // Only the flags present in the parameters add a step, always in the order on,
                // frozen, locked: pornit=true and blocat=false give "pornit, deblocat".
                if (JsonCititor.Bool(p, "pornit") is bool a) pasi.Add(a ? "pornit" : "oprit");
                if (JsonCititor.Bool(p, "inghetat") is bool b) pasi.Add(b ? "inghetat" : "dezghetat");
                if (JsonCititor.Bool(p, "blocat") is bool c) pasi.Add(c ? "blocat" : "deblocat");
                if (pasi.Count == 0) throw new ArgumentException("da `pornit`, `inghetat` sau `blocat`");
                // Freezing is refused when the named layer is the drawing's current layer
                // (CLAYER), found by name in the layer table.
                if (JsonCititor.Bool(p, "inghetat") == true &&
                    db.Clayer == ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[nume])
                    throw new ArgumentException("stratul curent nu se poate ingheta");
                op.Descriere = "Stratul „" + nume + "”: " + string.Join(", ", pasi);
                break;

            case "text":
                // Only the first handle is kept; any further handles are ignored for a text
                // change.
                op.Handles = HandlesDin(p).Take(1).ToList();
                Entity es = Ent(db, tr, op.Handles[0]);
                // DBText gives its TextString, MText its Text property, which holds the contents
                // without formatting codes; any other entity is refused.
                string vechi = es is DBText dt ? dt.TextString : es is MText mt ? mt.Text : throw new ArgumentException("entitatea " + op.Handles[0] + " nu e un text");
                string textNou = T(p, "text");
                if (textNou.Length == 0) throw new ArgumentException("lipseste `text`");
                op.Descriere = "Textul „" + Scurt(vechi) + "” devine „" + Scurt(textNou) + "”";
                // Atentie warns that inline MTEXT formatting is lost, because the new text is
                // plain.
                if (es is MText) op.Atentie = "MTEXT: formatarea din interiorul textului se pierde (textul nou e simplu)";
                break;

            case "text_nou":
                string txt = T(p, "text");
                if (txt.Length == 0) throw new ArgumentException("lipseste `text`");
                Point3d ptT = Pct(p, "x", "y");
                // Called only so that a missing height fails early; the value is read again for
                // the description.
                Cere(p, "inaltime");                         // obligatoriu
                // Asks for the layer only when a name was given, so an empty name means the
                // current layer.
                Strat(db, tr, T(p, "strat"), T(p, "strat").Length > 0);
                op.Descriere = "Text nou „" + Scurt(txt) + "” la (" + Nr(ptT.X) + "; " + Nr(ptT.Y) + "), inaltime " + Nr(Cere(p, "inaltime")) +
                               StratTxt(p);
                break;

            case "atribut":
                op.Handles = HandlesDin(p).Take(1).ToList();
                BlockReference? br = Ent(db, tr, op.Handles[0]) as BlockReference;
                if (br == null) throw new ArgumentException("entitatea " + op.Handles[0] + " nu e un bloc");
                string eticheta = T(p, "eticheta").Trim();
                string? valVechi = null;
                // Tags are compared case-insensitively; if several attributes match, the last one
                // read supplies the old value.
                foreach (ObjectId id in br.AttributeCollection)
                    if (tr.GetObject(id, OpenMode.ForRead, false) is AttributeReference ar &&
                        string.Equals(ar.Tag, eticheta, StringComparison.OrdinalIgnoreCase))
                        valVechi = ar.TextString;
                if (valVechi == null) throw new ArgumentException("blocul n-are atributul „" + eticheta + "”");
                op.Descriere = "Atributul " + eticheta.ToUpperInvariant() + ": „" + Scurt(valVechi) + "” devine „" +
                               Scurt(T(p, "valoare")) + "”";
                break;

            case "polilinie":
                List<Point2d> pct = Puncte(p, 2);
                // A missing "inchisa" flag means the polyline is closed.
                bool inchisa = JsonCititor.Bool(p, "inchisa") ?? true;
                Strat(db, tr, T(p, "strat"), T(p, "strat").Length > 0);
                double aria = 0;
                // Shoelace formula, used only for closed shapes with at least three vertices. The
                // square (0,0),(2,0),(2,2),(0,2) gives terms 0, 4, 4, 0, a sum of 8 and an area of
                // 4.
                if (inchisa && pct.Count >= 3)
                    for (int i = 0; i < pct.Count; i++)
                    {
                        Point2d a2 = pct[i];
                        // The modulo wraps the last vertex back to the first, which closes the
                        // outline.
                        Point2d b2 = pct[(i + 1) % pct.Count];
                        aria += a2.X * b2.Y - b2.X * a2.Y;
                    }
                op.Descriere = "Polilinie " + (inchisa ? "inchisa" : "deschisa") + " noua, " + pct.Count + " varfuri" +
                               (inchisa && pct.Count >= 3 ? ", aria " + Nr(Math.Abs(aria) / 2.0) + " (unitati de desen la patrat)" : "") + StratTxt(p);
                break;

            case "linie":
                Point3d l1 = Pct(p, "x1", "y1"), l2 = Pct(p, "x2", "y2");
                Strat(db, tr, T(p, "strat"), T(p, "strat").Length > 0);
                op.Descriere = "Linie noua (" + Nr(l1.X) + "; " + Nr(l1.Y) + ") - (" + Nr(l2.X) + "; " + Nr(l2.Y) + "), lungime " +
                               Nr(l1.DistanceTo(l2)) + StratTxt(p);
                break;

            case "bloc":
                string numeB = T(p, "nume").Trim();
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                string obiectB = T(p, "obiect").Trim();
                string nota = "";
                // A library part given in "obiect" takes precedence over "nume"; the block name
                // then comes from the library entry.
                if (obiectB.Length > 0)
                {
                    BibliotecaBlocuri.Piesa? piesa = BibliotecaBlocuri.Gaseste(obiectB);
                    if (piesa == null) throw new ArgumentException("piesa „" + obiectB + "” nu e in biblioteca (daltelor_autocad_biblioteca)");
                    numeB = piesa.Nume;
                    // The note tells whether the drawing's existing definition is used or the
                    // block is taken from the library file.
                    nota = bt.Has(numeB) ? " (desenul are deja blocul „" + numeB + "”: se foloseste acela)"
                                         : " (adus din biblioteca: " + piesa.Fisier + ")";
                }
                else if (numeB.Length == 0 || !bt.Has(numeB))
                    throw new ArgumentException("blocul „" + numeB + "” nu e definit in desen: da `obiect` din " +
                                                "daltelor_autocad_biblioteca sau numele unui bloc existent");
                Point3d ptB = Pct(p, "x", "y");
                Strat(db, tr, T(p, "strat"), T(p, "strat").Length > 0);
                op.Descriere = "Bloc „" + numeB + "” inserat la (" + Nr(ptB.X) + "; " + Nr(ptB.Y) + ")" +
                               (D(p, "rotatie_grade") is double rot ? ", rotit " + Nr(rot) + "°" : "") +
                               (D(p, "scara") is double scl ? ", scara " + Nr(scl) : nota.Length > 0 ? ", scara după unitățile blocului" : "") +
                               StratTxt(p) + nota;
                break;

            case "muta":
                op.Handles = HandlesDin(p);
                foreach (string h in op.Handles) Ent(db, tr, h);   // sa existe
                // Missing offsets or angle count as 0, so at least one of them must be non-zero.
                double dx = D(p, "dx") ?? 0, dy = D(p, "dy") ?? 0, rgd = D(p, "rotire_grade") ?? 0;
                if (dx == 0 && dy == 0 && rgd == 0)
                    throw new ArgumentException("da `dx`/`dy` si/sau `rotire_grade`");
                // The rotation centre is required only when there is a rotation; a plain move
                // needs no centre.
                if (rgd != 0) { Cere(p, "centru_x"); Cere(p, "centru_y"); }   // rotirea are NEVOIE de centru
                // For dx=5, dy=0 and rgd=90, the text reads "N entitati mutate cu (5; 0) si rotite
                // cu 90° in jurul (cx; cy)".
                op.Descriere = op.Handles.Count + " entitati " +
                               (dx != 0 || dy != 0 ? "mutate cu (" + Nr(dx) + "; " + Nr(dy) + ")" : "") +
                               (rgd != 0 ? (dx != 0 || dy != 0 ? " si " : "") + "rotite cu " + Nr(rgd) + "° in jurul (" +
                                           Nr(Cere(p, "centru_x")) + "; " + Nr(Cere(p, "centru_y")) + ")" : "");
                break;

            case "sterge":
                op.Handles = HandlesDin(p);
                // Entity class names are counted in the order they first appear: two lines and a
                // circle give "2 Line, 1 Circle".
                IEnumerable<string> tipuri = op.Handles.Select(h => Ent(db, tr, h).GetType().Name)
                                                       .GroupBy(x => x).Select(g => g.Count() + " " + g.Key);
                op.Descriere = "STERGE " + op.Handles.Count + " entitati (" + string.Join(", ", tipuri) + ")";
                break;

            case "cota":
                Point3d c1 = Pct(p, "x1", "y1"), c2 = Pct(p, "x2", "y2");
                // A dimension between coincident points has zero length and is refused.
                if (c1.DistanceTo(c2) <= 0) throw new ArgumentException("punctele cotei coincid");
                Strat(db, tr, T(p, "strat"), T(p, "strat").Length > 0);
                op.Descriere = "Cota noua intre (" + Nr(c1.X) + "; " + Nr(c1.Y) + ") si (" + Nr(c2.X) + "; " + Nr(c2.Y) + "): " +
                               Nr(c1.DistanceTo(c2)) + StratTxt(p);
                break;

            case "hasura":
                op.Handles = HandlesDin(p).Take(1).ToList();
                Curve? conturH = Ent(db, tr, op.Handles[0]) as Curve;
                // Only a closed curve, such as a closed polyline or a circle, can hold a hatch.
                if (conturH == null || !conturH.Closed)
                    throw new ArgumentException("hasura se pune intr-un contur INCHIS (polilinie, cerc)");
                string model = T(p, "model").Trim();
                // An empty pattern name falls back to SOLID.
                if (model.Length == 0) model = "SOLID";
                Strat(db, tr, T(p, "strat"), T(p, "strat").Length > 0);
                op.Descriere = "Hasura „" + model.ToUpperInvariant() + "” in conturul " + op.Handles[0] +
                               (D(p, "scara") is double sH ? ", scara " + Nr(sH) : "") + StratTxt(p);
                break;

            default:
                // The checks run in this order and the first type group that matches handles the
                // operation; an unknown type lists every supported name in the error.
                if (EPlansa(op.Tip)) DescriePlansa(db, tr, op);
                else if (EDesen(op.Tip)) DescrieDesen(db, tr, op);
                else if (EGeoref(op.Tip)) DescrieGeoref(db, tr, op);
                else if (ESetare(op.Tip)) DescrieSetare(db, tr, op);
                else if (ESchita(op.Tip)) DescrieSchita(db, tr, op);
                else if (EAdnotare(op.Tip)) DescrieAdnotare(db, tr, op.P, op);
                else throw new ArgumentException(
                    "operatie necunoscuta „" + op.Tip + "” (strat, strat_nou, strat_stare, text, text_nou, atribut, " +
                    "polilinie, linie, bloc, muta, sterge, hasura, cota; planse: cartus, plansa, desen, cartus_completeaza; georef: georef; " +
                    "desen: cerc, arc, dreptunghi, paralela, copiaza, multiplica, oglindeste, roteste, scaleaza; " +
                    "setare: vezi daltelor_autocad_setari; " +
                    "schita: pereti, usa, fereastra, incapere, scara_forma, gol_placa, text_schita; " +
                    "adnotari: lant_cote, cota_nivel, mleader, mtext, tabel)");
                break;
        }
        return op;
    }

    /// <summary>
    /// Describes the target layer: the named one, or the current layer when "strat" is empty.
    /// </summary>
    private static string StratTxt(Dictionary<string, object?> p) => T(p, "strat").Length > 0 ? ", pe stratul „" + T(p, "strat") + "”" : ", pe stratul curent";

    /// <summary>Un text scurt pentru dialog (o frază nu trebuie să aibă zeci de rânduri).</summary>
    private static string Scurt(string? s)
    {
        // Line breaks become spaces so the text stays on one dialog line; null becomes an empty
        // string.
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
        // Longer than 60 characters is cut to 57 plus an ellipsis, so a 100-character text becomes
        // 58 characters.
        return s.Length > 60 ? s.Substring(0, 57) + "…" : s;
    }

    /// <summary>Leagă o entitate nouă de stratul cerut (sau de CLAYER) și o bagă în spațiul curent.</summary>
    private static string Adauga(Database db, Transaction tr, Entity e, Dictionary<string, object?> p)
    {
        // Gives the entity the drawing's default layer, colour and linetype before anything else
        // is set.
        e.SetDatabaseDefaults(db);                          // tip linie/culoare implicite = cele ale desenului
        string strat = T(p, "strat");
        // The layer is set only when one is named; otherwise the default from the previous step
        // stays.
        if (strat.Length > 0) e.Layer = Strat(db, tr, strat, true)!;   // altfel ramane pe stratul curent
        // in spatiul cerut expres, altfel in cel curent
        ObjectId spatiuTinta = !_spatiu.IsNull && !_spatiu.IsErased && _spatiu.Database == db
            ? _spatiu : db.CurrentSpaceId;
        BlockTableRecord spatiu = (BlockTableRecord)tr.GetObject(spatiuTinta, OpenMode.ForWrite);
        // The entity is appended first and then registered with the transaction, so it is
        // committed or discarded together with the transaction.
        spatiu.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        // Returns the new entity's handle as text.
        return e.Handle.ToString();
    }
}
