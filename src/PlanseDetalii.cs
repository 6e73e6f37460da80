using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace BriveTro.AutoCad
{
    /// <summary>
    /// Lists every layout except Model as a sheet in tab order, with paper size and ISO format, the
    /// title block's attribute values, and each drawing viewport's scale and model window. Returns
    /// the result as JSON.
    /// </summary>
    internal static class PlanseDetalii
    {
        // formatele ISO, cu o toleranta de 2 mm pe fiecare latura
        static string FormatIso(double w, double h)
        {
            // Orientation does not matter. A 297 x 420 sheet is compared as 420 x 297 and matches
            // A3. A side must be strictly less than 2 mm off.
            double l = Math.Max(w, h), s = Math.Min(w, h);
            foreach (var d in Iso)
                if (Math.Abs(d.Value.lat - l) < 2 && Math.Abs(d.Value.inalt - s) < 2) return d.Key;
            return "nestandard";
        }

        // un desen exportat din alta platforma n-are mereu unitati de masura AutoCAD; fara unitati
        // cunoscute se ia milimetrul
        internal static double MmPeUnitate(Database db)
        {
            // Unitless and any unit not listed fall back to 1, so the drawing is read as
            // millimetres.
            switch (db.Insunits)
            {
                case UnitsValue.Centimeters: return 10;
                case UnitsValue.Decimeters: return 100;
                case UnitsValue.Meters: return 1000;
                case UnitsValue.Inches: return 25.4;
                case UnitsValue.Feet: return 304.8;
                default: return 1;
            }
        }

        public static string Citeste(Document doc, Dictionary<string, object> p)
        {
            var db = doc.Database;
            double mmU = MmPeUnitate(db);
            // The "planse" list opened here is closed only at the final return, after the loop.
            var w = new JsonScriitor().Obiect()
                .Text("curent", LayoutManager.Current.CurrentLayout)
                .Text("unitati_desen", db.Insunits.ToString())
                .Cheie("planse").Lista();
            var nr = 0;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                var planse = new List<Layout>();
                foreach (DBDictionaryEntry e in dict)
                    if (tr.GetObject(e.Value, OpenMode.ForRead) is Layout l && !l.ModelType) planse.Add(l);
                foreach (var pl in planse.OrderBy(x => x.TabOrder))
                {
                    nr++;
                    var dim = pl.PlotPaperSize;
                    double lat = dim.X, inalt = dim.Y;
                    // At 90 or 270 degrees the printed sheet is turned, so width and height swap
                    // before the ISO lookup.
                    if (pl.PlotRotation == PlotRotation.Degrees090 || pl.PlotRotation == PlotRotation.Degrees270)
                        (lat, inalt) = (inalt, lat); // hartia tiparita in portret
                    w.Obiect().Text("nume", pl.LayoutName).Intreg("ordine", pl.TabOrder)
                     .Numar("latime_mm", lat, 1).Numar("inaltime_mm", inalt, 1)
                     .Text("format", FormatIso(lat, inalt))
                     .Text("hartie", pl.CanonicalMediaName).Text("plotter", pl.PlotConfigurationName);

                    // chenarul cu atributele: blocul care poarta cele mai multe atribute pe planseu
                    var btr = (BlockTableRecord)tr.GetObject(pl.BlockTableRecordId, OpenMode.ForRead);
                    BlockReference cartus = null;
                    int max = 0;
                    // un bloc DALTELOR (standardul firmei) are intaietate fata de orice alt bloc cu atribute
                    bool cartusDALTELOR = false;
                    var desene = new List<Viewport>();
                    foreach (ObjectId oid in btr)
                    {
                        var obj = tr.GetObject(oid, OpenMode.ForRead, false);
                        // Viewport number 1 is the layout's own paper space view, not a drawing.
                        // The overall viewport is skipped as well.
                        if (obj is Viewport v && v.Number != 1 && !EsteDeAnsamblu(v, btr, tr)) desene.Add(v);
                        else if (obj is BlockReference br && br.AttributeCollection.Count > 0)
                        {
                            bool esteDALTELOR = ((BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead))
                                .Name.StartsWith("DALTELOR ", StringComparison.OrdinalIgnoreCase);
                            // An DALTELOR block replaces any earlier non-DALTELOR choice. Once one
                            // is chosen, a non-DALTELOR block never replaces it. Among blocks of
                            // the same kind, only a strictly larger attribute count wins, so on a
                            // tie the first one met stays.
                            if ((esteDALTELOR && !cartusDALTELOR) || (esteDALTELOR == cartusDALTELOR && br.AttributeCollection.Count > max))
                            { cartus = br; max = br.AttributeCollection.Count; cartusDALTELOR = esteDALTELOR; }
                        }
                    }
                    if (cartus != null)
                    {
                        string numeBloc = ((BlockTableRecord)tr.GetObject(cartus.DynamicBlockTableRecord, OpenMode.ForRead)).Name;
                        w.Cheie("cartus").Obiect().Text("bloc", numeBloc).Text("handle", cartus.Handle.ToString())
                            .Bool("daltelor", cartusDALTELOR).Cheie("valori").Obiect();
                        foreach (ObjectId aid in cartus.AttributeCollection)
                            if (tr.GetObject(aid, OpenMode.ForRead, false) is AttributeReference a)
                                w.Text(a.Tag.ToLowerInvariant(), a.TextString);
                        // Closes "valori" and then "cartus".
                        w.GataObiect().GataObiect();
                    }
                    // desenele: viewport-urile planseului, cu scara luata din vp.CustomScale
                    w.Cheie("desene").Lista();
                    foreach (var vp in desene)
                    {
                        double cs = vp.CustomScale;
                        // Worked example: millimetre units and CustomScale 0.01 give 1 / 0.01 =
                        // 100, shown as "1:100". Metre units with CustomScale 10 give 1000 / 10 =
                        // 100 as well. A scale of zero or less yields 0 and an empty "scara".
                        double unitatiReale = cs > 0 ? mmU / cs : 0; // milimetri reali pe un milimetru de hartie: scara
                        // Viewport paper width in model units. Example: 200 mm at CustomScale 0.01
                        // spans 20000 units of model.
                        double fereastraModel = (cs > 0) ? vp.Width / cs : 0;
                        double vh = vp.ViewHeight;
                        var vc = vp.ViewCenter;
                        w.Obiect().Text("handle", vp.Handle.ToString())
                         .Text("scara", unitatiReale > 0 ? "1:" + unitatiReale.ToString("0.##", CultureInfo.InvariantCulture) : "")
                         .Numar("n", unitatiReale, 2)
                         .Cheie("centru_mm").Lista().Numar(vp.CenterPoint.X, 1).Numar(vp.CenterPoint.Y, 1).GataLista()
                         .Numar("latime_mm", vp.Width, 1).Numar("inaltime_mm", vp.Height, 1)
                         // zona din model vazuta prin fereastra: coltul de jos-stanga si cel de sus-dreapta
                         .Cheie("fereastra_model").Lista().Lista()
                         .Numar(vc.X - fereastraModel / 2.0, 3).Numar(vc.Y - vh / 2.0, 3).GataLista()
                         .Lista().Numar(vc.X + fereastraModel / 2.0, 3).Numar(vc.Y + vh / 2.0, 3).GataLista()
                         .GataLista()
                         .Bool("pornit", vp.On).Bool("blocat", vp.Locked)
                         // vedere de sus: directia de vedere paralela cu axa Z
                         .Bool("vedere_de_sus", vp.ViewDirection.IsParallelTo(Autodesk.AutoCAD.Geometry.Vector3d.ZAxis))
                         .GataObiect();
                    }
                    // Closes the "desene" list and the sheet's object.
                    w.GataLista().Intreg("numar_desene", desene.Count).GataObiect();
                }
            }
            return w.GataLista().Intreg("total", nr).GataObiect().ToString();
        }

        // formatele standard de la A4 la A0
        static readonly Dictionary<string, (double lat, double inalt)> Iso = new Dictionary<string, (double, double)>
        { ["A0"] = (1189, 841), ["A1"] = (841, 594), ["A2"] = (594, 420), ["A3"] = (420, 297), ["A4"] = (297, 210) };

        // viewport-ul de ansamblu: primul viewport al planseului, la scara 1, cu vederea centrata
        // pe centrul lui de pe hartie
        static bool EsteDeAnsamblu(Viewport vp, BlockTableRecord btr, Transaction tr)
        {
            foreach (ObjectId oid in btr)
            {
                if (!(tr.GetObject(oid, OpenMode.ForRead, false) is Viewport o)) continue;
                // Only the first viewport met in the block record can qualify. The method returns
                // at it whether or not it is vp. It must also be at scale 1, within 1e-9, with its
                // view centre within 0.001 of its paper centre.
                return o.ObjectId == vp.ObjectId && Math.Abs(vp.CustomScale - 1) < 1e-9
                    && Math.Abs(vp.ViewCenter.X - vp.CenterPoint.X) < 1e-3
                    && Math.Abs(vp.ViewCenter.Y - vp.CenterPoint.Y) < 1e-3;
            }
            return false;
        }
    }
}
