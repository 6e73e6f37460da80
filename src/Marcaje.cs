/*
 * Draws temporary highlights on the current AutoCAD viewport through the TransientManager and
 * returns a count of what was drawn. Pune puts two concentric circles around each object.
 * Evidentiaza draws a coloured clone of each object's outline. Umple fills polylines with a
 * semitransparent solid hatch. All three register their drawables in one shared list, which Sterge
 * erases and disposes. Marcheaza turns a parsed JSON parameter dictionary into a call to Pune and
 * returns a JSON summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Gi = Autodesk.AutoCAD.GraphicsInterface;

namespace BriveTro.AutoCad
{
    /// <summary>
    /// Evidențiere temporară: cercuri, contururi și umpleri desenate direct pe viewport
    /// (TransientManager), fără să atingă baza de date a desenului. Obiectele rămân pe ecran
    /// până la „Sterge".
    /// </summary>
    internal static class Marcaje
    {
        /// <summary>
        /// Holds every drawable added to the TransientManager so that Sterge can later erase and
        /// dispose it; each access takes a lock on the list itself.
        /// </summary>
        static readonly List<Gi.Drawable> Puse = new List<Gi.Drawable>();

        /// <summary>
        /// Maps a colour name, case-insensitively, to an AutoCAD colour index: "rosu" gives 1,
        /// "verde" and "verde_fosforescent" give 3, and anything else, including null or "galben",
        /// gives 2.
        /// </summary>
        static short Culoare(string nivel)
        {
            switch ((nivel ?? "").ToLowerInvariant())
            {
                case "rosu": return 1;
                case "verde": return 3;
                case "verde_fosforescent": return 3;
                default: return 2;
            }
        }

        public static void Sterge()
        {
            var tm = Gi.TransientManager.CurrentTransientManager;
            lock (Puse)
            {
                foreach (var d in Puse)
                {
                    // A failed erase is swallowed so the drawable is still disposed and the loop
                    // continues with the rest.
                    try { tm.EraseTransient(d, new IntegerCollection()); } catch { }
                    d.Dispose();
                }
                // Clearing inside the lock leaves the list empty for the next Pune, Evidentiaza or
                // Umple call.
                Puse.Clear();
            }
        }

        /// <summary>
        /// Evidențiază obiectele date (handle + nivel) cu două cercuri concentrice în centrul
        /// extinderii lor, cu o rază minimă proporțională cu vederea curentă. Handle-urile care nu
        /// se găsesc sunt adăugate în „negasite". Întoarce câte au fost marcate.
        /// </summary>
        public static int Pune(Document doc, IEnumerable<(string handle, string nivel)> elemente,
            bool adauga, List<string> negasite)
        {
            // With adauga false the previous highlights are removed first; with true the new
            // circles are added to the ones already shown.
            if (!adauga) Sterge();
            var db = doc.Database;
            var tm = Gi.TransientManager.CurrentTransientManager;
            var gasite = 0;
            // raza minimă: o fracțiune din înălțimea vederii curente
            double razaMin;
            try
            {
                using var vt = doc.Editor.GetCurrentView();
                // Ties the smallest circle to the zoom level: a view 120 units tall gives a
                // minimum radius of 2. If the view cannot be read, the minimum falls back to 0.
                razaMin = vt.Height / 60.0;
            }
            catch { razaMin = 0; }
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var (handle, nivel) in elemente)
                {
                    Entity ent = null;
                    try
                    {
                        // Handles arrive as hex text, so "2A" becomes handle 42. A bad string, an
                        // unknown or erased object, or a non-entity leaves ent null, and the
                        // handle is reported in negasite.
                        if (db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out var oid)
                            && !oid.IsErased)
                            ent = tr.GetObject(oid, OpenMode.ForRead, false) as Entity;
                    }
                    catch { }
                    if (ent == null) { negasite?.Add(handle); continue; }
                    Extents3d ext;
                    // Objects whose extents cannot be computed are also reported as not found
                    // rather than stopping the loop.
                    try { ext = ent.GeometricExtents; }
                    catch { negasite?.Add(handle); continue; }
                    // The centre is the middle of the 2D bounding box, and Z is forced to 0
                    // regardless of the object's elevation.
                    var centru = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2.0,
                        (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0, 0);
                    // raza: 0.6 din latura cea mai lungă a extinderii, dar cel puțin raza minimă
                    var raza = Math.Max(razaMin, 0.6 * Math.Max(ext.MaxPoint.X - ext.MinPoint.X,
                        ext.MaxPoint.Y - ext.MinPoint.Y));
                    // Only reachable when the extents have zero size and the view could not be
                    // read; a radius of 1 keeps the circle drawable.
                    if (raza <= 0) raza = 1;
                    // Two circles 4% apart make the mark thicker. For a 10 by 4 box with a minimum
                    // of 2, the radii are 6 and 6.24.
                    foreach (var r in new[] { raza, raza * 1.04 })
                    {
                        var cerc = new Circle(centru, Vector3d.ZAxis, r)
                        { ColorIndex = Culoare(nivel) };
                        // DirectTopmost draws the circle above the drawing geometry; it lives only
                        // on screen and is never added to the database.
                        tm.AddTransient(cerc, Gi.TransientDrawingMode.DirectTopmost, 128,
                            new IntegerCollection());
                        lock (Puse) Puse.Add(cerc);
                    }
                    gasite++;
                }
                tr.Commit();
            }
            try { doc.Editor.UpdateScreen(); } catch { }
            return gasite;
        }

        /// <summary>
        /// Contur temporar identic cu obiectul ales, în locul marcajului circular. Nu scrie nimic în
        /// baza de date.
        /// </summary>
        public static int Evidentiaza(Document doc, IEnumerable<string> handles,
            string culoare, List<string> negasite)
        {
            // Unlike Pune, this always clears earlier highlights first, whatever the caller wants.
            Sterge();
            var db = doc.Database;
            var tm = Gi.TransientManager.CurrentTransientManager;
            var gasite = 0;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var handle in handles)
                {
                    Entity ent = null;
                    try
                    {
                        if (db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out var oid)
                            && !oid.IsErased)
                            ent = tr.GetObject(oid, OpenMode.ForRead, false) as Entity;
                    }
                    catch { }
                    if (ent == null) { negasite?.Add(handle); continue; }

                    Entity copie;
                    // The clone is shown instead of the original, so the entity in the drawing
                    // keeps its colour and lineweight.
                    try { copie = (Entity)ent.Clone(); }
                    catch { negasite?.Add(handle); continue; }
                    // A null or empty colour falls back to "rosu", index 1.
                    copie.ColorIndex = Culoare(string.IsNullOrEmpty(culoare) ? "rosu" : culoare);
                    // Setting the lineweight may fail for some entity types; the outline is still
                    // shown, with its cloned lineweight.
                    try { copie.LineWeight = LineWeight.LineWeight100; } catch { }
                    tm.AddTransient(copie, Gi.TransientDrawingMode.DirectTopmost, 128,
                        new IntegerCollection());
                    lock (Puse) Puse.Add(copie);
                    gasite++;
                }
                tr.Commit();
            }
            try { doc.Editor.UpdateScreen(); } catch { }
            return gasite;
        }

        /// <summary>
        /// Umple polilinia aleasă cu un hatch solid transient, semitransparent, fără bordură.
        /// Se șterge odată cu celelalte evidențieri (Sterge()).
        /// </summary>
        public static int Umple(Document doc, IEnumerable<string> handles, string culoare)
        {
            // If no transient manager is available, nothing is drawn and 0 is returned.
            Gi.TransientManager tm;
            try { tm = Gi.TransientManager.CurrentTransientManager; } catch { return 0; }
            if (tm == null) return 0;
            var db = doc.Database;
            var gasite = 0;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var handle in handles)
                {
                    Point2dCollection pct = new Point2dCollection();
                    DoubleCollection bulg = new DoubleCollection();
                    double elevatie = 0;
                    try
                    {
                        // Unlike the other methods, handles that are missing, erased or not
                        // polylines are skipped silently, with no not-found list.
                        if (!db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out var oid)
                            || oid.IsErased) continue;
                        var ob = tr.GetObject(oid, OpenMode.ForRead, false);
                        if (ob is Polyline pl)
                        {
                            elevatie = pl.Elevation;
                            // Copies each vertex with its bulge so arc segments of the polyline
                            // are kept in the hatch boundary.
                            for (var i = 0; i < pl.NumberOfVertices; i++)
                            {
                                pct.Add(pl.GetPoint2dAt(i));
                                bulg.Add(pl.GetBulgeAt(i));
                            }
                        }
                        else if (ob is Polyline2d p2)
                        {
                            elevatie = p2.Elevation;
                            foreach (ObjectId v in p2)
                            {
                                // Spline control vertices are left out, so only the vertices that
                                // lie on the curve form the boundary.
                                if (tr.GetObject(v, OpenMode.ForRead, false) is Vertex2d vx
                                    && vx.VertexType != Vertex2dType.SplineControlVertex)
                                {
                                    pct.Add(new Point2d(vx.Position.X, vx.Position.Y));
                                    bulg.Add(vx.Bulge);
                                }
                            }
                        }
                        else continue;
                    }
                    catch { continue; }
                    // Fewer than three points cannot enclose an area, so such polylines are
                    // skipped.
                    if (pct.Count < 3) continue;
                    // Closes the loop when the last point is more than 1e-9 away from the first.
                    // The added point has bulge 0, while the segment leading to it keeps the bulge
                    // of the old last vertex.
                    if (pct[0].GetDistanceTo(pct[pct.Count - 1]) > 1e-9)
                    {
                        pct.Add(pct[0]);
                        bulg.Add(0);
                    }
                    var h = new Hatch();
                    try
                    {
                        h.SetDatabaseDefaults(db);
                        h.Normal = Vector3d.ZAxis;
                        h.Elevation = elevatie;
                        h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                        // Fills use the same colour mapping; with no colour given, "galben" falls
                        // to the default index 2.
                        h.ColorIndex = Culoare(string.IsNullOrEmpty(culoare) ? "galben" : culoare);
                        h.Transparency = new Autodesk.AutoCAD.Colors.Transparency(128); // semitransparent
                        h.AppendLoop(HatchLoopTypes.External | HatchLoopTypes.Polyline, pct, bulg);
                        h.EvaluateHatch(true);
                        // Unlike the outlines and circles, the fill uses Main mode rather than
                        // DirectTopmost, and it does not clear earlier highlights.
                        tm.AddTransient(h, Gi.TransientDrawingMode.Main, 128, new IntegerCollection());
                        lock (Puse) Puse.Add(h);
                        gasite++;
                    }
                    catch (Exception ex)
                    {
                        // A hatch that fails to build is disposed and logged, and the loop goes on
                        // with the next handle.
                        h.Dispose();
                        Jurnal.Scrie("parcela: umplerea: " + ex.Message);
                    }
                }
                tr.Commit();
            }
            try { doc.Editor.UpdateScreen(); } catch { }
            return gasite;
        }

        /// <summary>
        /// param.elemente = [{handle, nivel}]; param.adauga (false → șterge marcajele anterioare).
        /// </summary>
        public static string Marcheaza(Document doc, Dictionary<string, object> p)
        {
            var elemente = new List<(string, string)>();
            // Only list items that are dictionaries are read, and entries with an empty handle are
            // dropped.
            if (p.TryGetValue("elemente", out var v) && v is List<object> lista)
                foreach (var x in lista.OfType<Dictionary<string, object>>())
                {
                    var h = JsonCititor.Text(x, "handle");
                    if (h.Length > 0) elemente.Add((h, JsonCititor.Text(x, "nivel")));
                }
            var negasite = new List<string>();
            // "adauga" counts as true only when the reader returns true, so a missing or
            // unreadable value clears the earlier marks.
            var gasite = Pune(doc, elemente, JsonCititor.Bool(p, "adauga") == true, negasite);
            // Builds a JSON object with the count in "marcate" and the unmatched handles in
            // "negasite".
            var j = new JsonScriitor().Obiect().Intreg("marcate", gasite).Cheie("negasite").Lista();
            foreach (var h in negasite) j.Text(h);
            return j.GataLista().GataObiect().ToString();
        }
    }
}
