/*
 * Reads the open AutoCAD drawing and answers each query with one serialized JSON object, built by
 * a chained JsonScriitor. Every internal method takes the document and a parameter dictionary.
 * Most queries read any pickfirst filter through Selectia first, then open an OpenCloseTransaction
 * and walk the spaces that Spatii yields: model space first, then paper layouts in tab order. They
 * filter entities through shared helpers such as Potriveste and ParamMax, and append one JSON
 * object per match until a per-query cap, reporting "trunchiat" when the cap stopped the scan.
 * Selecteaza replaces the implied selection and may move the view, and Arata routes handles
 * through Selecteaza before passing them to Marcaje.Evidentiaza.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace BriveTro.AutoCad;

/// <summary>
/// Citiri despre desenul curent. Nu modifica baza de date: obiectele se deschid doar
/// cu OpenMode.ForRead. Selecteaza/Arata schimba doar selectia implicita si vederea.
/// </summary>
internal static class Desen
{
    /// <summary>
    /// Spatiile desenului: "Model" + layout-urile (taburile), in ordinea taburilor.
    /// Layout-urile se citesc direct din LayoutDictionary.
    /// </summary>
    internal static IEnumerable<(string Spatiu, BlockTableRecord Tabel)> Spatii(Transaction tr, Database db, bool doarModel)
    {
        // Spatii is an iterator, so nothing here runs until the caller enumerates it. Every record
        // is opened through tr, so the transaction must stay open for the whole enumeration.
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Model space is yielded first whatever doarModel says, so every caller sees "Model" as
        // the first space name.
        yield return ("Model", (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead));
        if (doarModel) yield break;

        // The layout dictionary also contains the Model layout, which is filtered out below so
        // model space is not yielded a second time.
        DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        // Paper layouts are collected into a list so they can be yielded by TabOrder rather than
        // in dictionary order.
        List<Layout> toate = new List<Layout>();
        foreach (DBDictionaryEntry e in layouts)
        {
            Layout l = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
            if (!l.ModelType) toate.Add(l);                              // layout-ul Model e deja intors mai sus
        }
        // For example, layouts with TabOrder 2 and 1 come out as the tab-1 layout, then the tab-2
        // layout, each paired with its own block table record.
        foreach (Layout l in toate.OrderBy(x => x.TabOrder))
            yield return (l.LayoutName, (BlockTableRecord)tr.GetObject(l.BlockTableRecordId, OpenMode.ForRead));
    }

    /// <summary>Selectia implicita (pickfirst) actuala, ca set de ObjectId, citita cu
    /// Editor.SelectImplied().</summary>
    internal static HashSet<ObjectId> Selectia(Document doc)
    {
        // The result is never null: with no pickfirst selection it is simply empty, so callers can
        // call Contains without extra checks.
        HashSet<ObjectId> ids = new HashSet<ObjectId>();
        // Any status other than OK leaves the set empty rather than raising an error.
        PromptSelectionResult psr = doc.Editor.SelectImplied();
        if (psr.Status == PromptStatus.OK)
            foreach (ObjectId id in psr.Value.GetObjectIds()) ids.Add(id);
        return ids;
    }

    /// <summary>
    /// Builds a one-object summary of drawing-level state: file name, saved flag, current layout,
    /// units, CGEOCS, model extents, selection size, Civil 3D flag and current layer. The parameter
    /// dictionary is not read.
    /// </summary>
    internal static string Context(Document doc, Dictionary<string, object?> p)
    {
        Database db = doc.Database;
        // The raw enum value is also written under "insunits", so a client can use the number when
        // the text label is not one of the named cases.
        UnitsValue iu = db.Insunits;
        // Units without an explicit label fall back to the lowercased enum name, for example
        // Kilometers becomes "kilometers".
        string unitati = iu switch
        {
            UnitsValue.Millimeters => "mm",
            UnitsValue.Centimeters => "cm",
            UnitsValue.Meters => "m",
            UnitsValue.Inches => "inch",
            UnitsValue.Feet => "ft",
            UnitsValue.Undefined => "nespecificat",
            _ => iu.ToString().ToLowerInvariant()
        };
        string cgeocs = "";
        // Any failure while reading CGEOCS is swallowed and leaves an empty string, and a null
        // result also becomes empty, so this variable can never make Context fail.
        try { cgeocs = Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CGEOCS")) ?? ""; } catch { }

        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        // The current layer record is opened only to report its name as "strat_curent".
        LayerTableRecord strat = (LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead);
        
        // "salvat" is true only when the database has a file name, that file exists on disk and
        // the document is a named drawing; a new unsaved drawing reports false.
        JsonScriitor j = new JsonScriitor().Obiect()
            .Text("fisier", System.IO.Path.GetFileName(doc.Name))
            .Bool("salvat", !string.IsNullOrEmpty(db.Filename) && System.IO.File.Exists(db.Filename) && doc.IsNamedDrawing)
            .Text("spatiu", LayoutManager.Current.CurrentLayout)
            .Bool("model", db.TileMode)
            .Intreg("insunits", (long)iu)
            .Text("unitati", unitati)
            .Text("cgeocs", cgeocs);

        // Desen gol sau fara entitati vizibile in Model: Extmin>Extmax e sentinela AutoCAD.
        if (db.Extmin.X <= db.Extmax.X)
            j.Cheie("extindere").Obiect()
                .Cheie("min").Lista().Numar(db.Extmin.X, 4).Numar(db.Extmin.Y, 4).GataLista()
                .Cheie("max").Lista().Numar(db.Extmax.X, 4).Numar(db.Extmax.Y, 4).GataLista()
                .GataObiect();

        // The selection count comes from Selectia, so it reflects the pickfirst set at the moment
        // of the call.
        return j.Intreg("selectie", Selectia(doc).Count)
            .Bool("civil3d", CivilPunte.EsteCivil)
            .Text("strat_curent", strat.Name)
            .GataObiect().ToString();
    }

    /// <summary>
    /// Lists every layer of the layer table, sorted by name, with on/frozen/locked state, color,
    /// linetype and the number of entities on it. A first pass counts entities per layer, and a
    /// second pass writes the layers.
    /// </summary>
    internal static string Straturi(Document doc, Dictionary<string, object?> p)
    {
        Database db = doc.Database;
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();

        // Nume strat -> nr. entitati (pe toate spatiile), intr-o singura trecere.
        Dictionary<string, long> nr = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Counts cover model space and every paper layout; entities nested inside block
        // definitions are not visited.
        foreach (var (spatiu, tabel) in Spatii(tr, db, doarModel: false))
            foreach (ObjectId id in tabel)
            {
                // Objects that are not entities are skipped without being counted.
                Entity? e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (e is null) continue;
                // When the layer is not yet in the dictionary, TryGetValue leaves c at 0, so the
                // first entity stores 1.
                nr.TryGetValue(e.Layer, out long c);
                nr[e.Layer] = c + 1;
            }

        LayerTable tabelStraturi = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        LayerTableRecord stratCurent = (LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead);
        
        // Records are collected first so they can be sorted case-insensitively by name before
        // writing.
        List<LayerTableRecord> straturi = new List<LayerTableRecord>();
        foreach (ObjectId id in tabelStraturi)
            straturi.Add((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead));
        JsonScriitor j = new JsonScriitor().Obiect()
            // Intorcem si stratul curent, ca sa nu-l ceara clientul separat.
            .Text("strat_curent", stratCurent.Name)
            .Cheie("straturi").Lista();
        // A layer with no entities still appears, with "entitati" 0, because the lookup below
        // leaves n at its default.
        foreach (LayerTableRecord l in straturi.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The count dictionary uses OrdinalIgnoreCase, so an entity whose layer string differs
            // from the record name only by case is still counted here.
            nr.TryGetValue(l.Name, out long n);
            // The linetype record is opened only to report its name.
            LinetypeTableRecord lt = (LinetypeTableRecord)tr.GetObject(l.LinetypeObjectId, OpenMode.ForRead);
            JsonScriitor s = j.Obiect().Text("nume", l.Name)
                .Bool("pornit", !l.IsOff).Bool("inghetat", l.IsFrozen).Bool("blocat", l.IsLocked);
            // Culoarea unui strat e indice AutoCAD sau RGB direct (ColorMethod=ByColor); pentru RGB raportam Color.ToString().
            if (l.Color.ColorMethod == ColorMethod.ByColor)
                s.Text("culoare_rgb", l.Color.ToString());
            else
                s.Intreg("culoare", l.Color.ColorIndex);
            // Each layer object ends with its linetype name and entity count.
            s.Text("tip_linie", lt.Name).Intreg("entitati", n).GataObiect();
        }
        return j.GataLista().GataObiect().ToString();
    }

    // ------------------------------------------------------------------ blocuri

    internal static string Blocuri(Document doc, Dictionary<string, object?> p)
    {
        // A missing or null "nume" becomes an empty string, which disables the name filter below.
        string cauta = JsonCititor.Text(p, "nume") ?? "";
        // Comparing with true makes a missing or null flag behave as false; the same applies to
        // the next two flags.
        bool doarCuAtribute = JsonCititor.Bool(p, "doar_cu_atribute") == true;
        bool doarSelectia = JsonCititor.Bool(p, "doar_selectia") == true;
        bool geometrie = JsonCititor.Bool(p, "geometrie") == true;
        // The cache is keyed by the insert's block table record and lives only for this call, so
        // each definition's extents are computed at most once per query.
        Dictionary<ObjectId, Extents3d?> cutii = new Dictionary<ObjectId, Extents3d?>(); // cutie de baza per bloc, calculata o singura data
        // The cap is clamped to 1..5000 with a default of 500; for example 0 becomes 1 and 9000
        // becomes 5000.
        int max = Math.Max(1, Math.Min(5000, JsonCititor.Intreg(p, "max") ?? 500));
        // The selection is read before the transaction starts. It is null when not filtering,
        // which is why the lookup below uses the null-forgiving operator.
        HashSet<ObjectId>? selectie = doarSelectia ? Selectia(doc) : null;

        Database db = doc.Database;
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        JsonScriitor j = new JsonScriitor().Obiect().Cheie("blocuri").Lista();
        int inserari = 0;
        bool trunchiat = false;
        // Inserts are listed from model space and from every paper layout.
        foreach (var (spatiu, tabel) in Spatii(tr, db, doarModel: false))
        {
            // tabel enumereaza direct ObjectId-uri (SymbolTableRecord : IEnumerable).
            foreach (ObjectId id in tabel)
            {
                // The selection test runs before the object is opened, so unselected ids are never
                // opened.
                if (doarSelectia && !selectie!.Contains(id)) continue;
                // Only block references continue; every other entity type is skipped.
                if (tr.GetObject(id, OpenMode.ForRead, false) is not BlockReference br) continue;
                // Blocurile anonime (nume cu "*") sunt interne si nu se listeaza.
                string numeBloc = br.IsDynamicBlock ? ((BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead)).Name : ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name;
                // The anonymous-name test uses the resolved name, so a dynamic insert whose own
                // record is anonymous is still listed under its dynamic definition's name.
                if (numeBloc.StartsWith("*", StringComparison.Ordinal)) continue;
                // The name filter is a case-insensitive substring test; for example "usa" matches
                // a block named "USA_90".
                if (!string.IsNullOrEmpty(cauta) && numeBloc.IndexOf(cauta, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Attributes are gathered before anything is written, because the doarCuAtribute
                // filter needs their count first.
                List<KeyValuePair<string, string>> atribute = new List<KeyValuePair<string, string>>();
                // Erased attribute references are left out, and each kept one contributes its tag
                // and text.
                foreach (ObjectId ida in br.AttributeCollection)
                    if (tr.GetObject(ida, OpenMode.ForRead, false) is AttributeReference ar && !ar.IsErased)
                        atribute.Add(new KeyValuePair<string, string>(ar.Tag, ar.TextString));
                // With doarCuAtribute set, an insert without live attributes is skipped before it
                // can count against the cap.
                if (doarCuAtribute && atribute.Count == 0) continue;
                // The limit is checked only after all filters, so it counts listed inserts only.
                // The break sets trunchiat, and the check after this loop then stops the outer loop.
                if (inserari >= max) { trunchiat = true; break; }

                // Rotation is converted from radians to degrees with two decimals; for example π/2
                // becomes 90.
                JsonScriitor it = j.Obiect()
                    .Text("handle", br.Handle.ToString())
                    .Text("bloc", numeBloc).Text("spatiu", spatiu).Text("strat", br.Layer)
                    .Numar("x", br.Position.X, 4).Numar("y", br.Position.Y, 4).Numar("z", br.Position.Z, 4)
                    .Numar("rotatie_grade", br.Rotation * 180.0 / Math.PI, 2)
                    .Numar("scara_x", br.ScaleFactors.X, 4).Numar("scara_y", br.ScaleFactors.Y, 4)
                    .Cheie("atribute").Obiect();
                // Each attribute tag becomes a key inside "atribute", with the attribute text as
                // its value.
                foreach (var kv in atribute) it.Text(kv.Key, kv.Value);
                // This closes the "atribute" object, not the insert.
                it.GataObiect();

                // Geometry is written inside the insert's object, after the attributes and before
                // the insert is closed.
                if (geometrie) ScrieGeometriaBlocului(tr, br, it, cutii);
                // This closes the insert's object, and only then does the insert count toward the
                // cap.
                it.GataObiect();
                inserari++;
            }
            if (trunchiat) break;
        }
        // "trunchiat" is written after the list closes, as a sibling of "blocuri" in the outer
        // object.
        return j.GataLista().Bool("trunchiat", trunchiat).GataObiect().ToString();
    }

    /// <summary>Valorile parametrilor dinamici + extinderea definitiei blocului (fara atributele
    /// definite), scalata cu factorii de scara ai inserarii.</summary>
    private static void ScrieGeometriaBlocului(Transaction tr, BlockReference br, JsonScriitor item, Dictionary<ObjectId, Extents3d?> cutii)
    {
        // Only dynamic inserts get a "dinamice" object; static inserts go straight to the extents
        // step.
        if (br.IsDynamicBlock)
        {
            item.Cheie("dinamice").Obiect();
            // A failure while reading dynamic properties leaves a partial "dinamice" object, which
            // is still closed below.
            try
            {
                // Each property becomes one key named after the property.
                foreach (DynamicBlockReferenceProperty dp in br.DynamicBlockReferencePropertyCollection)
                {
                    // The Origin property and properties with no value are left out.
                    if (dp.PropertyName == "Origin" || dp.Value is null) continue;
                    // Doubles are written with four decimals and integer types are converted to
                    // double first; any other value, such as a string, is written as text.
                    if (dp.Value is double d) item.Numar(dp.PropertyName, d, 4);
                    else if (dp.Value is short or int or long) item.Numar(dp.PropertyName, Convert.ToDouble(dp.Value), 4);
                    else item.Text(dp.PropertyName, Convert.ToString(dp.Value));
                }
            }
            catch (Exception) { }
            // The object is closed even after a failed read, so the writer's nesting stays
            // balanced.
            item.GataObiect();
        }

        // The cache is keyed by br.BlockTableRecord, the record this insert actually uses. A
        // definition with no measurable entities caches null, so it is not measured again.
        if (!cutii.TryGetValue(br.BlockTableRecord, out Extents3d? baza))
        {
            // acc stays null until the first entity with readable extents.
            Extents3d? acc = null;
            // This walks the entities of the definition, not the insert's position in the drawing.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
            {
                // Attribute definitions are excluded, so the box reflects drawn geometry only.
                if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e || e is AttributeDefinition) continue;
                // An entity whose GeometricExtents throws is skipped, and the rest still
                // contribute.
                try
                {
                    // Extents3d is a struct, and the nullable's Value is a copy, so the merged
                    // extents are written back to acc explicitly.
                    Extents3d ext = e.GeometricExtents;
                    if (acc is null) acc = ext;
                    else { var v = acc.Value; v.AddExtents(ext); acc = v; }
                }
                catch (Exception) { }
            }
            // The result is stored even when null, so a definition with no extents is not measured
            // again in this call.
            cutii[br.BlockTableRecord] = baza = acc;
        }
        // No "cutie_bloc" key is written when the definition has no measurable extents.
        if (baza is Extents3d b)
        {
            // Absolute scale factors keep min before max for mirrored inserts; for example min.X
            // -2, max.X 3 and scale X -2 give [-4, 6].
            double sx = Math.Abs(br.ScaleFactors.X), sy = Math.Abs(br.ScaleFactors.Y);
            // Cutia e in coordonatele blocului, doar scalata (fara rotatie si fara pozitia inserarii).
            item.Cheie("cutie_bloc").Obiect()
                .Cheie("x").Lista().Numar(b.MinPoint.X * sx, 4).Numar(b.MaxPoint.X * sx, 4).GataLista()
                .Cheie("y").Lista().Numar(b.MinPoint.Y * sy, 4).Numar(b.MaxPoint.Y * sy, 4).GataLista()
                .GataObiect();
        }
    }

    // ------------------------------------------------------------------ layouturi

    internal static string Layouturi(Document doc, Dictionary<string, object?> p)
    {
        // Lists every layout, Model included, in tab order, with paper size, plot configuration
        // and viewport count. Unlike Spatii, this keeps the Model layout.
        Database db = doc.Database;
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        // Each dictionary entry is opened as a Layout record.
        DBDictionary lista = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        List<Layout> toate = new List<Layout>();
        foreach (DBDictionaryEntry e in lista)
            toate.Add((Layout)tr.GetObject(e.Value, OpenMode.ForRead));

        // "curent" is the name of the active layout tab, taken from the layout manager.
        JsonScriitor j = new JsonScriitor().Obiect()
            .Text("curent", LayoutManager.Current.CurrentLayout)
            .Cheie("layouturi").Lista();
        // Sorting by TabOrder makes the list match the order of the tabs.
        foreach (Layout l in toate.OrderBy(x => x.TabOrder))
        {
            // Each layout's own block table record holds the viewports that are counted below.
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(l.BlockTableRecordId, OpenMode.ForRead);
            int nrVp = 0;
            // Se numara viewporturile fara viewportul spatiului hartie (Number==1).
            foreach (ObjectId idv in btr)
                if (tr.GetObject(idv, OpenMode.ForRead, false) is Viewport vp && vp.Number != 1) nrVp++;
            // "model" marks the Model layout, and "hartie" and "plotter" come from the layout's
            // plot settings.
            j.Obiect().Text("nume", l.LayoutName).Intreg("ordine", l.TabOrder).Bool("model", l.ModelType)
                .Text("hartie", l.CanonicalMediaName).Text("plotter", l.PlotConfigurationName)
                .Intreg("viewporturi", nrVp).GataObiect();
        }
        // Closes the list and the outer object.
        return j.GataLista().GataObiect().ToString();
    }

    // ------------------------------------------------------------------------
    // Primitive de geometrie comune. Toate cu aceleasi filtre:
    // strat exact, doar selectia, doar spatiul Model.
    // ------------------------------------------------------------------------

    private static bool ParamBool(Dictionary<string, object?>? p, string key, bool fallback)
        => p is null ? fallback : (JsonCititor.Bool(p, key) ?? fallback);

    /// <summary>
    /// The cap is clamped to 1..20000; for example 50000 becomes 20000 and -3 becomes 1. Without
    /// "max" or without p, the caller's fallback is used before clamping.
    /// </summary>
    private static int ParamMax(Dictionary<string, object?>? p, int fallback)
        => Math.Max(1, Math.Min(20000, p is null ? fallback : JsonCititor.Intreg(p, "max") ?? fallback));

    /// <summary>Filtrul comun de entitate: strat exact (OrdinalIgnoreCase), si apartenenta la selectie.</summary>
    private static bool Potriveste(Entity e, string? strat, HashSet<ObjectId> selectie, bool doarSelectia)
        => (string.IsNullOrEmpty(strat) || string.Equals(e.Layer, strat, StringComparison.OrdinalIgnoreCase))
           && (!doarSelectia || selectie.Contains(e.ObjectId));

    // ------------------------------------------------------------ polilinii

    private static void ScriePunct(JsonScriitor j, double x, double y)
    {
        // Writes a point as a two-number list [x, y] with four decimals; any Z value is dropped.
        j.Lista().Numar(x, 4).Numar(y, 4).GataLista();
    }

    /// <summary>
    /// Lists closed outlines (lightweight and 2D polylines, circles, ellipses, splines) with area,
    /// perimeter and optional vertices, and adds up their areas. By default only closed shapes in
    /// model space are read.
    /// </summary>
    internal static string Polilinii(Document doc, Dictionary<string, object?> p)
    {
        Database db = doc.Database;
        // A null or empty "strat" leaves the layer filter open, because Potriveste accepts every
        // layer then.
        string? strat = JsonCititor.Text(p, "strat");
        bool doarSelectia = ParamBool(p, "doar_selectia", false);
        // These defaults differ from Texte and Cote: model space only and closed shapes only,
        // unless the caller says otherwise.
        bool doarModel = ParamBool(p, "doar_model", true);
        bool doarInchise = ParamBool(p, "doar_inchise", true);
        bool cuVarfuri = ParamBool(p, "cu_varfuri", false);
        // The default cap is 2000 items.
        int max = ParamMax(p, 2000);
        // When not filtering by selection the set is empty, and Potriveste ignores it because
        // doarSelectia is false.
        HashSet<ObjectId> selectie = doarSelectia ? Selectia(doc) : new HashSet<ObjectId>();

        JsonScriitor j = new JsonScriitor().Obiect().Cheie("polilinii").Lista();
        int nr = 0;
        bool trunchiat = false;
        // The total sums the area of every listed closed curve whose area could be read.
        double arieTotala = 0;
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var (spatiu, tabel) in Spatii(tr, db, doarModel))
            {
                foreach (ObjectId id in tabel)
                {
                    // Non-entities are skipped before the shared filter.
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e) continue;
                    if (!Potriveste(e, strat, selectie, doarSelectia)) continue;

                    // Tipul si starea "inchisa" pentru Polyline (LWPOLYLINE), Polyline2d,
                    // Circle, Ellipse si Spline; restul entitatilor se ignora.
                    string tip;
                    bool inchisa;
                    // An open lightweight polyline with more than two vertices whose first and
                    // last points are closer than 1e-6 also counts as closed; for example a
                    // four-vertex outline ending on its start point.
                    if (e is Polyline pl) { tip = "polilinie"; inchisa = pl.Closed;
                        if (!inchisa && pl.NumberOfVertices > 2) inchisa = pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices - 1)) < 1e-6; }
                    else if (e is Polyline2d pl2) { tip = "polilinie2d"; inchisa = pl2.Closed; }
                    else if (e is Circle ci) { tip = "cerc"; inchisa = true; }
                    else if (e is Ellipse el) { tip = "elipsa"; inchisa = Math.Abs(Math.Abs(el.EndParam - el.StartParam) - 2 * Math.PI) < 1e-6; }
                    else if (e is Spline sp) { tip = "spline"; inchisa = sp.Closed; }
                    else continue;
                    // Open shapes are dropped here when doarInchise is set, before they can count
                    // against the cap.
                    if (doarInchise && !inchisa) continue;
                    // The cap is tested only after all filters, so it counts listed items; the
                    // flag then stops the space loop as well.
                    if (nr >= max) { trunchiat = true; break; }

                    // Each of the five accepted types derives from Curve, so this cast holds for
                    // anything that reached this point.
                    Curve curba = (Curve)e; // Polyline/Circle/Ellipse/Spline sunt toate Curve
                    j.Obiect().Text("handle", e.Handle.ToString()).Text("strat", e.Layer).Text("spatiu", spatiu)
                        .Text("tip", tip).Bool("inchisa", inchisa);
                    // Area is written only for closed shapes. If reading it throws, "arie" is
                    // omitted and the total is unchanged.
                    if (inchisa)
                        try { j.Numar("arie", curba.Area, 4); arieTotala += curba.Area; }
                        catch { /* GetArea: curba neplana/invalida */ }
                    // The perimeter is the curve distance from the start parameter to the end
                    // parameter; if it cannot be computed, "perimetru" is omitted.
                    try { j.Numar("perimetru", curba.GetDistanceAtParameter(curba.EndParam) - curba.GetDistanceAtParameter(curba.StartParam), 4); } catch { }

                    // Vertex data is written only for the two polyline kinds; circles, ellipses
                    // and splines get no vertices.
                    if (e is Polyline polilinie)
                    {
                        j.Intreg("nr_varfuri", polilinie.NumberOfVertices);
                        // Vertex coordinates are written only when cu_varfuri is requested;
                        // otherwise only the count appears.
                        if (cuVarfuri)
                        {
                            j.Cheie("varfuri").Lista();
                            // areBombari decides whether a bulge list is needed, so straight-only
                            // polylines carry no "bombari" key.
                            bool areBombari = false;
                            for (int i = 0; i < polilinie.NumberOfVertices; i++)
                            {
                                Point2d pt = polilinie.GetPoint2dAt(i);
                                ScriePunct(j, pt.X, pt.Y);
                                if (polilinie.GetBulgeAt(i) != 0) areBombari = true;
                            }
                            j.GataLista();
                            // The bulge list has one entry per vertex in the same order as
                            // "varfuri", so index i describes the segment that starts at vertex i.
                            if (areBombari)
                            {
                                j.Cheie("bombari").Lista();
                                for (int i = 0; i < polilinie.NumberOfVertices; i++) j.Numar(polilinie.GetBulgeAt(i), 4);
                                j.GataLista();
                            }
                        }
                    }
                    else if (e is Polyline2d poly2d)
                    {
                        // Varfurile sunt sub-entitati Vertex2d; varfurile de control ale splinei nu se numara.
                        List<Point3d> verts = new List<Point3d>();
                        // The vertices of a 2D polyline are separate Vertex2d objects opened one
                        // by one; erased ones are skipped by the open call.
                        foreach (ObjectId idv in poly2d)
                            if (tr.GetObject(idv, OpenMode.ForRead, false) is Vertex2d v2 && v2.VertexType != Vertex2dType.SplineControlVertex)
                                verts.Add(v2.Position);
                        // The reported count includes only the kept vertices, so it can be smaller
                        // than the raw number of vertex objects.
                        j.Intreg("nr_varfuri", verts.Count);
                        if (cuVarfuri)
                        {
                            j.Cheie("varfuri").Lista();
                            foreach (Point3d v in verts) ScriePunct(j, v.X, v.Y);
                            j.GataLista();
                        }
                    }

                    // A circle gets its center point instead of vertices.
                    if (e is Circle c)
                    {
                        j.Cheie("centru");
                        ScriePunct(j, c.Center.X, c.Center.Y);
                    }
                    // Closes the item's object before the count is increased.
                    j.GataObiect();
                    nr++;
                }
                if (trunchiat) break;
            }
        }
        // "arie_totala" is written after the list closes, next to "trunchiat".
        return j.GataLista().Bool("trunchiat", trunchiat).Numar("arie_totala", arieTotala, 4).GataObiect().ToString();
    }

    // ------------------------------------------------------------ texte

    internal static string Texte(Document doc, Dictionary<string, object?> p)
    {
        // Lists single-line and multiline texts with content, position, height and rotation,
        // optionally filtered by layer, substring and selection.
        Database db = doc.Database;
        string? strat = JsonCititor.Text(p, "strat");
        // "cauta" is a case-insensitive substring filter on the text content.
        string? cauta = JsonCititor.Text(p, "cauta");
        bool doarSelectia = ParamBool(p, "doar_selectia", false);
        // Unlike Polilinii, texts from every layout are read by default.
        bool doarModel = ParamBool(p, "doar_model", false);
        int max = ParamMax(p, 2000);
        HashSet<ObjectId> selectie = doarSelectia ? Selectia(doc) : new HashSet<ObjectId>();

        JsonScriitor j = new JsonScriitor().Obiect().Cheie("texte").Lista();
        int nr = 0;
        bool trunchiat = false;
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var (spatiu, tabel) in Spatii(tr, db, doarModel))
            {
                foreach (ObjectId id in tabel)
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e) continue;
                    if (!Potriveste(e, strat, selectie, doarSelectia)) continue;
                    DBText? t = e as DBText;
                    MText? m = e as MText;
                    // Only DBText and MText pass; every other entity is skipped.
                    if (t is null && m is null) continue;

                    string text = t is not null ? t.TextString : m!.Text;
                    // A null text is treated as empty, so with a search string set it never
                    // matches.
                    if (!string.IsNullOrEmpty(cauta) && (text ?? "").IndexOf(cauta, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The cap is tested after the content filter, so only matching texts count.
                    if (nr >= max) { trunchiat = true; break; }

                    // DBText reports its Position and MText its Location as the anchor point.
                    Point3d pos = t is not null ? t.Position : m!.Location;
                    // "tip" is "text" for single-line text and "mtext" for multiline text, and
                    // rotation is converted from radians to degrees.
                    j.Obiect().Text("handle", e.Handle.ToString()).Text("strat", e.Layer).Text("spatiu", spatiu)
                        .Text("tip", t is not null ? "text" : "mtext")
                        .Text("text", text)
                        .Numar("x", pos.X, 4).Numar("y", pos.Y, 4)
                        .Numar("inaltime", t is not null ? t.Height : m!.TextHeight, 4)
                        .Numar("rotatie_grade", (t is not null ? t.Rotation : m!.Rotation) * 180.0 / Math.PI, 2)
                        .GataObiect();
                    nr++;
                }
                if (trunchiat) break;
            }
        }
        return j.GataLista().Bool("trunchiat", trunchiat).GataObiect().ToString();
    }

    // ------------------------------------------------------------ cote

    internal static string Cote(Document doc, Dictionary<string, object?> p)
    {
        // Lists dimensions with their measured value, text override and, for linear ones, the two
        // measured points. An optional "valoare" keeps only dimensions near a given measurement.
        Database db = doc.Database;
        string? strat = JsonCititor.Text(p, "strat");
        bool doarSelectia = ParamBool(p, "doar_selectia", false);
        bool doarModel = ParamBool(p, "doar_model", false);
        // The default cap is 1000 dimensions.
        int max = ParamMax(p, 1000);
        // valoare stays null when the parameter is missing or cannot be converted, which turns the
        // value filter off.
        double? valoare = null;
        if (p is not null && p.TryGetValue("valoare", out object? vv) && vv is not null)
        {
            // "valoare" poate veni ca numar sau ca text (citit cu cultura invarianta).
            try { valoare = Convert.ToDouble(vv, CultureInfo.InvariantCulture); } catch { }
        }
        // Selection is read only when doar_selectia is set, before the transaction opens.
        HashSet<ObjectId> selectie = doarSelectia ? Selectia(doc) : new HashSet<ObjectId>();

        JsonScriitor j = new JsonScriitor().Obiect().Cheie("cote").Lista();
        int nr = 0;
        bool trunchiat = false;
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var (spatiu, tabel) in Spatii(tr, db, doarModel))
            {
                foreach (ObjectId id in tabel)
                {
                    // Only Dimension objects are considered; all other entities are skipped.
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Dimension d) continue;
                    if (!Potriveste(d, strat, selectie, doarSelectia)) continue;

                    // Measurement; daca esueaza, distanta intre punctele liniilor de extensie (aliniata/rotita).
                    double val;
                    // Measurement is tried first for every dimension type.
                    try { val = d.Measurement; }
                    catch (Exception ex)
                    {
                        // The failure is logged with the dimension's handle and the exception
                        // type.
                        Jurnal.Scrie("cote: " + d.Handle + " Measurement: " + ex.GetType().Name + ": " + ex.Message);
                        // An aligned dimension falls back to the straight distance between its
                        // extension points. A rotated one falls back to that span projected on its
                        // rotation direction; for example points (0,0) and (3,4) with rotation 0
                        // give 3.
                        if (d is AlignedDimension ad) { val = ad.XLine1Point.DistanceTo(ad.XLine2Point); }
                        else if (d is RotatedDimension rd) { val = Math.Abs((rd.XLine2Point - rd.XLine1Point).DotProduct(new Vector3d(Math.Cos(rd.Rotation), Math.Sin(rd.Rotation), 0))); }
                        else continue; // diametru/raza/unghiulara/ord: fara fallback simplu
                    }
                    // NaN or infinite values are dropped without being listed.
                    if (double.IsNaN(val) || double.IsInfinity(val)) continue;

                    // The tolerance is 0.5% of the requested value, or 1e-6 when it is 0; for
                    // example valoare 200 accepts 199 to 201.
                    if (valoare is not null && Math.Abs(val - valoare.Value) > (valoare.Value == 0 ? 1e-6 : Math.Abs(valoare.Value) * 0.005)) continue;
                    if (nr >= max) { trunchiat = true; break; }

                    // "tip" is the .NET class name of the dimension, for example
                    // "RotatedDimension".
                    string tipCota = d.GetType().Name;
                    // A null text override is written as an empty string.
                    j.Obiect().Text("handle", d.Handle.ToString()).Text("strat", d.Layer).Text("spatiu", spatiu)
                        .Text("tip", tipCota)
                        .Numar("valoare", val, 4)
                        .Text("text", d.DimensionText ?? "");
                    // For angular types the measurement is in radians, so degrees are added; for
                    // example π/4 gives 45.
                    if (tipCota.IndexOf("Angular", StringComparison.OrdinalIgnoreCase) >= 0)
                        j.Numar("grade", val * 180.0 / Math.PI, 2);

                    // Only aligned and rotated dimensions get definition points; other types leave
                    // both null and write no "puncte".
                    Point3d? def1 = null, def2 = null;
                    if (d is AlignedDimension da2) { def1 = da2.XLine1Point; def2 = da2.XLine2Point; }
                    else if (d is RotatedDimension rd2) { def1 = rd2.XLine1Point; def2 = rd2.XLine2Point; }

                    // Definitia cotei in plan (x,y): xLine1Point/xLine2Point = capetele liniilor la care se masoara.
                    if (def1 is Point3d a1 && def2 is Point3d a2)
                    {
                        j.Cheie("puncte").Lista();
                        ScriePunct(j, a1.X, a1.Y); ScriePunct(j, a2.X, a2.Y);
                        j.GataLista();
                    }
                    // Closes the dimension's object before the count is increased.
                    j.GataObiect();
                    nr++;
                }
                if (trunchiat) break;
            }
        }
        // "trunchiat" follows the closed list in the outer object.
        return j.GataLista().Bool("trunchiat", trunchiat).GataObiect().ToString();
    }

    // ------------------------------------------------------------ selecteaza

    internal static string Selecteaza(Document doc, Dictionary<string, object?> p)
    {
        // Potrivire partiala, fara majuscule; un criteriu gol accepta orice.
        bool Are(string? valoare, string cautat)
            => cautat.Length == 0 || (valoare ?? "").IndexOf(cautat, StringComparison.OrdinalIgnoreCase) >= 0;

        // Selects objects given by hex handles and/or matching a criterion in the current space,
        // replaces the pickfirst set with them and, in model space, zooms to them. The result also
        // reports handles not found and, with a criterion, per-type counts, examples and layer
        // suggestions.
        Database db = doc.Database;
        // Zoom is on unless the caller passes false.
        bool zoom = ParamBool(p, "zoom", true);
        // ids collects objects from both the handle list and the criterion.
        List<ObjectId> ids = new List<ObjectId>();
        List<string> nuGasite = new List<string>();

        // 1) Handle-uri explicite.
        if (p is not null && p.TryGetValue("handles", out object? hv) && hv is List<object?> lh)
        {
            using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
            foreach (object? o in lh)
            {
                // Each handle is read as hexadecimal, for example "2A3" becomes 675; a string that
                // does not parse goes to nuGasite through the catch.
                string hs = Convert.ToString(o)!;
                try
                {
                    // A handle unknown to the database is reported as not found.
                    if (!db.TryGetObjectId(new Handle(Convert.ToInt64(hs, 16)), out ObjectId id)) { nuGasite.Add(hs); continue; }
                    // Erased objects are opened on purpose, so an erased handle is reported as not
                    // found instead of failing.
                    DBObject? obj = tr.GetObject(id, OpenMode.ForRead, true);
                    if (obj is null || obj.IsErased) nuGasite.Add(hs); else ids.Add(id);
                }
                catch { nuGasite.Add(hs); }
            }
        }

        // 2) Criteriu in spatiul curent.
        Dictionary<string, int> pe_tip = new Dictionary<string, int>();
        // At most ten matches are kept as examples, in scan order.
        List<(string handle, string tip, string strat, string? bloc)> exemple = new List<(string, string, string, string?)>();
        // Counts per layer feed the "straturi_in_desen" suggestions when nothing matches.
        Dictionary<string, int> straturi_in_desen = new Dictionary<string, int>();
        bool trunchiat = false;
        // The criterion applies only when "criteriu" is itself a JSON object; any other value is
        // ignored.
        bool cuCriteriu = p is not null && p.TryGetValue("criteriu", out object? cv) && cv is Dictionary<string, object?>;
        if (cuCriteriu)
        {
            Dictionary<string, object?> cr = (Dictionary<string, object?>)p!["criteriu"]!;
            string? stratCer = JsonCititor.Text(cr, "strat");
            string? tipCer = JsonCititor.Text(cr, "tip");
            string? blocCer = JsonCititor.Text(cr, "bloc");
            // The color filter applies only when "culoare" arrives as a number; for example 1.0
            // becomes ACI 1.
            int? culoareCer = cr.TryGetValue("culoare", out object? cul) && cul is double dcul ? (int?)dcul : null;

            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Unlike the other queries, only the current space is searched, not every layout.
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                {
                    // Erased entities are skipped.
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e || e.IsErased) continue;
                    string eTip = TipPentruOm(e);
                    // The type matches either the friendly name from TipPentruOm or the DXF class
                    // name, as a case-insensitive substring; for example "lwpoly" matches a
                    // lightweight polyline through its DXF name.
                    if (tipCer!.Length > 0 && !Are(eTip, tipCer) && !Are(e.GetRXClass().DxfName, tipCer)) continue;
                    // Layers are counted after the type filter but before the layer, color and
                    // block filters. This gives the suggestions below when nothing matches.
                    straturi_in_desen[e.Layer] = straturi_in_desen.TryGetValue(e.Layer, out int nls) ? nls + 1 : 1;
                    // The layer test is a substring match as well.
                    if (!Are(e.Layer, stratCer!)) continue;
                    // The entity's own color index is compared, not its layer's color.
                    if (culoareCer is not null && e.ColorIndex != culoareCer.Value) continue;
                    string? blocNume = null;
                    if (e is BlockReference br)
                    {
                        // Dynamic inserts are named after their dynamic definition; plain inserts
                        // use br.Name.
                        blocNume = br.IsDynamicBlock ? ((BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead)).Name : br.Name;
                    }
                    // When a block name is requested, entities that are not inserts are excluded.
                    if (blocCer!.Length > 0 && (blocNume is null || !Are(blocNume, blocCer))) continue;
                    // The 2000 limit counts ids already added from handles too.
                    if (ids.Count >= 2000) { trunchiat = true; break; }
                    ids.Add(id);
                    pe_tip[eTip] = pe_tip.TryGetValue(eTip, out int nl) ? nl + 1 : 1;
                    if (exemple.Count < 10)
                        exemple.Add((e.Handle.ToString(), eTip, e.Layer, blocNume));
                }
            }
        }

        // Distinct removes ids added by both the handle list and the criterion, so "selectate"
        // counts unique objects.
        ids = ids.Distinct().ToList();
        // The pickfirst selection is replaced; an empty array leaves nothing selected.
        doc.Editor.SetImpliedSelection(ids.ToArray());
        bool zoomat = false;
        // Zoom needs a non-empty selection and model space active; otherwise the view is left
        // unchanged and "zoom" is false.
        if (zoom && ids.Count > 0 && db.TileMode)
        {
            // Zoom doar in Model (TileMode); in layout vederea nu se schimba.
            Extents3d? ext = null;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // The view box is the union of the extents of every selected entity that has
                // readable extents.
                foreach (ObjectId id in ids)
                {
                    try
                    {
                        if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e) continue;
                        Extents3d ee = e.GeometricExtents;
                        // Same write-back pattern as in ScrieGeometriaBlocului, because Extents3d
                        // is a struct.
                        if (ext is null) ext = ee; else { var v = ext.Value; v.AddExtents(ee); ext = v; }
                    }
                    catch { }
                }
            }
            // If no entity had readable extents, the view is not touched.
            if (ext is not null)
            {
                try
                {
                    Point3d min = ext.Value.MinPoint, max = ext.Value.MaxPoint;
                    using ViewTableRecord v = doc.Editor.GetCurrentView(); // copie a vederii active, aplicata apoi cu SetCurrentView
                    // A zero or negative view height or ratio falls back to 1, so the division
                    // below always has a positive divisor.
                    double ar = v.Height > 0 ? v.Width / v.Height : 1;
                    // This guard covers a zero or negative width.
                    if (ar <= 0) ar = 1;
                    // The width covers both the X span and the Y span scaled to the view ratio;
                    // for example extents 100 by 20 with ratio 1.5 give max(100, 30) = 100.
                    double w = Math.Max(max.X - min.X, (max.Y - min.Y) * ar);
                    // A single point, or extents with no size, fall back to width 1.
                    if (w <= 0) w = 1;
                    // With the margin, the example above becomes width 110 and height 110 / 1.5 ≈
                    // 73.33.
                    w *= 1.10; // 10% margine
                    v.CenterPoint = new Point2d((min.X + max.X) / 2, (min.Y + max.Y) / 2);
                    v.Width = w; v.Height = w / ar;
                    // The modified copy takes effect only when passed back to the editor.
                    doc.Editor.SetCurrentView(v);
                    // zoomat is set only after SetCurrentView returns, so a failure leaves it
                    // false.
                    zoomat = true;
                }
                catch (Exception ex) { Jurnal.Scrie("selecteaza: zoom: " + ex.Message); }
            }
        }

        JsonScriitor j = new JsonScriitor().Obiect()
            .Intreg("selectate", ids.Count);
        // "negasite" lists the handle strings exactly as given.
        j.Cheie("negasite").Lista();
        foreach (string h in nuGasite) j.Text(h);
        j.GataLista().Bool("zoom", zoomat);
        // The criterion-only keys are written only when a criterion was given.
        if (cuCriteriu)
        {
            // "trunchiat" here refers only to the 2000-id limit of the criterion scan.
            j.Bool("trunchiat", trunchiat).Cheie("pe_tip").Obiect();
            foreach (KeyValuePair<string, int> kv in pe_tip) j.Intreg(kv.Key, kv.Value);
            j.GataObiect().Cheie("exemple").Lista();
            foreach ((string h, string t, string l, string? b) in exemple)
            {
                j.Obiect().Text("handle", h).Text("tip", t).Text("strat", l);
                if (b is not null) j.Text("bloc", b);
                j.GataObiect();
            }
            j.GataLista();
            // Suggestions appear only when the final selection is empty.
            if (ids.Count == 0)
            {
                // Fara rezultat: straturile care au entitati de tipul cerut (ignorand filtrele
                // strat/culoare/bloc), cele mai populate intai.
                j.Cheie("straturi_in_desen").Lista();
                // At most 20 layers are suggested, most entities first.
                foreach (var kv in straturi_in_desen.OrderByDescending(z => z.Value).Take(20))
                    j.Text(kv.Key);
                j.GataLista();
            }
        }
        return j.GataObiect().ToString();
    }

    /// <summary>
    /// Maps an entity to a short type name; types not listed use their lowercased DXF class name,
    /// or "altele" when that is null. Selecteaza matches criteria against these names.
    /// </summary>
    private static string TipPentruOm(Entity e)
    {
        // LWPOLYLINE e Polyline, POLYLINE 2D Polyline2d, POLYLINE 3D Polyline3d.
        return e switch
        {
            Line => "linie",
            Polyline or Polyline2d or Polyline3d => "polilinie",
            DBText => "text",
            MText => "mtext",
            BlockReference => "bloc",
            Hatch => "hasura",
            Circle => "cerc",
            Arc => "arc",
            Dimension => "cota",
            _ => (e.GetRXClass().DxfName ?? "altele").ToLowerInvariant()
        };
    }

    // ------------------------------------------------------------ cantitati

    /// <summary>Lungimea curbei intre parametrii de start si de final; 0 daca nu se poate calcula.</summary>
    private static double Lungime(Curve c)
    {
        // The absolute value keeps lengths non-negative; any failure reports 0, so sums in
        // Cantitati are not broken by one bad curve.
        try { return Math.Abs(c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam)); }
        catch { return 0; }
    }

    /// <summary>Inchisa: polilinii (flag Closed sau capete confundate), cerc, elipsa completa, spline inchis.</summary>
    private static bool Inchisa(Entity e)
    {
        // Uses the same closed test as Polilinii for lightweight polylines: the Closed flag, or
        // more than two vertices with first and last points within 1e-6.
        if (e is Polyline pl) { if (pl.Closed) return true; return pl.NumberOfVertices > 2 && pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices - 1)) < 1e-6; }
        if (e is Polyline2d pl2) return pl2.Closed;
        if (e is Polyline3d pl3) return pl3.Closed;
        if (e is Circle) return true;
        // An ellipse is closed only when its parameter span is a full 2π turn within 1e-6.
        if (e is Ellipse el) return Math.Abs(Math.Abs(el.EndParam - el.StartParam) - 2 * Math.PI) < 1e-6;
        if (e is Spline sp) return sp.Closed;
        // Any other entity type counts as open.
        return false;
    }

    /// <summary>Numele real al blocului pentru inserturile dinamice este in DynamicBlockTableRecord.
    /// Pentru normal, br.Name merge bine.</summary>
    private static string NumeBloc(Transaction tr, BlockReference br)
    {
        try
        {
            // Dynamic inserts resolve through their dynamic definition, so all variants of one
            // dynamic block share one name.
            ObjectId id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            // If opening the record fails, the catch falls back to the insert's own name.
            return ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
        }
        catch { return br.Name; }
    }

    /// <summary>
    /// Totals the drawing per layer: entity count, curve length, number and area of closed curves,
    /// hatch count and area, and insert count. It also counts inserts per (block name, layer), most
    /// frequent first.
    /// </summary>
    internal static string Cantitati(Document doc, Dictionary<string, object?> p)
    {
        Database db = doc.Database;
        string? strat = JsonCititor.Text(p, "strat");
        bool doarSelectia = ParamBool(p, "doar_selectia", false);
        // Model space only by default.
        bool doarModel = ParamBool(p, "doar_model", true);
        HashSet<ObjectId> selectie = doarSelectia ? Selectia(doc) : new HashSet<ObjectId>();

        // The sorted, case-insensitive dictionary emits layers in name order and merges names that
        // differ only by case.
        SortedDictionary<string, Strat> perStrat = new SortedDictionary<string, Strat>(StringComparer.OrdinalIgnoreCase);
        // Each key pairs a resolved block name with the layer of the insert, so the same block on
        // two layers forms two rows.
        Dictionary<(string nume, string stratInst), int> blocuri = new Dictionary<(string, string), int>();

        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var (spatiu, tabel) in Spatii(tr, db, doarModel))
            {
                foreach (ObjectId id in tabel)
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e) continue;
                    // Viewports are skipped, so paper-layout viewports do not count as entities.
                    if (e is Viewport) continue;
                    if (!Potriveste(e, strat, selectie, doarSelectia)) continue;

                    // A layer entry is created on its first matching entity.
                    if (!perStrat.TryGetValue(e.Layer, out Strat? s)) perStrat[e.Layer] = s = new Strat();
                    s.Entitati++;

                    if (e is BlockReference br)
                    {
                        // An insert counts as a block on its layer and is not measured as
                        // geometry.
                        s.Blocuri++;
                        (string nume, string stratInst) cheie = (NumeBloc(tr, br), e.Layer);
                        // Missing keys start at 1, and existing counts are increased by one.
                        blocuri[cheie] = blocuri.TryGetValue(cheie, out int nlb) ? nlb + 1 : 1;
                        continue;
                    }
                    // Hasurile se numara separat, cu aria lor proprie.
                    if (e is Hatch h) { s.Hasuri++; try { s.ArieHasuri += h.Area; } catch { } continue; }
                    // Every curve adds its length, including open ones, and closed curves also add
                    // the absolute value of their area.
                    if (e is Curve c)
                    {
                        s.Lungime += Lungime(c);
                        // A curve whose area cannot be read still counts as closed but adds no
                        // area.
                        if (Inchisa(e)) { s.Inchise++; try { s.ArieInchise += Math.Abs(c.Area); } catch { } }
                    }
                }
            }
        }

        JsonScriitor j = new JsonScriitor().Obiect().Cheie("straturi").Lista();
        // Each layer row writes all seven totals, including zeros.
        foreach (KeyValuePair<string, Strat> kv in perStrat)
            j.Obiect().Text("strat", kv.Key).Intreg("entitati", kv.Value.Entitati)
                .Numar("lungime", kv.Value.Lungime, 4).Intreg("inchise", kv.Value.Inchise)
                .Numar("arie_inchise", kv.Value.ArieInchise, 4).Intreg("hasuri", kv.Value.Hasuri)
                .Numar("arie_hasuri", kv.Value.ArieHasuri, 4).Intreg("blocuri", kv.Value.Blocuri)
                .GataObiect();
        j.GataLista().Cheie("blocuri").Lista();
        int nrBlocuri = 0;
        // Block rows are sorted by count before the 2000 cap, so the most frequent ones are kept.
        // The trunchiat written below reflects that cap.
        foreach (KeyValuePair<(string nume, string stratInst), int> kv in blocuri.OrderByDescending(x => x.Value))
        {
            // The post-increment breaks on the 2001st row; for example with 2005 groups, 2000 rows
            // are written.
            if (nrBlocuri++ >= 2000) break;
            j.Obiect().Text("nume", kv.Key.nume).Text("strat", kv.Key.stratInst).Intreg("bucati", kv.Value).GataObiect();
        }
        // "trunchiat" is true exactly when more than 2000 (block, layer) groups exist.
        return j.GataLista().Bool("trunchiat", blocuri.Count > 2000).GataObiect().ToString();
    }

    // ------------------------------------------------------------ text complet

    private static void ScrieText(JsonScriitor j, Entity sursa, string spatiu, string tip, string text,
                                   Point3d pos, double h, List<Point3d>? sageti = null)
    {
        // Writes one text row: source entity, space, kind, content, position and height.
        j.Obiect().Text("handle", sursa.Handle.ToString()).Text("strat", sursa.Layer).Text("spatiu", spatiu)
            .Text("tip", tip).Text("text", text)
            .Numar("x", pos.X, 4).Numar("y", pos.Y, 4).Numar("inaltime", h, 4);
        // The "sageti" key is omitted when there are no arrow points.
        if (sageti is not null && sageti.Count > 0)
        {
            j.Cheie("sageti").Lista();
            foreach (Point3d s in sageti) ScriePunct(j, s.X, s.Y);
            j.GataLista();
        }
        j.GataObiect();
    }

    /// <summary>Sageata unei linii = primul vertex (punctul pe obiect), nu ultimul text.</summary>
    private static List<Point3d> SagetiMLeader(MLeader ml)
    {
        // The list may be empty when the multileader has no readable leader lines.
        List<Point3d> pct = new List<Point3d>();
        try
        {
            // Every leader is visited, then every line of that leader; one point is collected per
            // line.
            foreach (object? lx in ml.GetLeaderIndexes())
                foreach (object? ix in ml.GetLeaderLineIndexes((int)lx!))
                {
                    // A line whose first vertex cannot be read is skipped, and the others are
                    // still collected.
                    try { pct.Add(ml.GetFirstVertex((int)ix!)); }
                    catch { }
                }
        }
        catch { }
        return pct;
    }

    /// <summary>Textul + pozitia unui MLeader: fie MText-ul lui, fie valorile atributelor
    /// blocului de continut (fara cele constante).</summary>
    private static (string? text, Point3d pos, double h) TextMLeader(Transaction tr, MLeader ml)
    {
        // Each read of MText makes a new copy, so it is read once and disposed.
        if (ml.ContentType == ContentType.MTextContent && ml.MText is MText mt)
            using (mt) return (mt.Text, mt.Location, mt.TextHeight);
        // For block content, the text is built from the non-constant attribute values of the
        // content block.
        if (ml.ContentType == ContentType.BlockContent && !ml.BlockContentId.IsNull)
        {
            List<string> val = new List<string>();
            try
            {
                // This walks the content block's definition to find its attribute definitions.
                foreach (ObjectId ida in (BlockTableRecord)tr.GetObject(ml.BlockContentId, OpenMode.ForRead))
                {
                    // Constant attribute definitions are skipped.
                    if (tr.GetObject(ida, OpenMode.ForRead, false) is not AttributeDefinition ad || ad.Constant) continue;
                    try
                    {
                        // Blank values are left out, and the rest are joined with single spaces.
                        if (ml.GetBlockAttribute(ida) is DBText txt && !string.IsNullOrWhiteSpace(txt.TextString)) val.Add(txt.TextString);
                    }
                    catch { }
                }
            }
            catch { }
            // Inaltimea raportata e scara multileader-ului.
            return (string.Join(" ", val), ml.BlockPosition, ml.Scale);
        }
        // Other content types return no text, which Accept rejects, so such multileaders are not
        // listed.
        return (null, Point3d.Origin, 0);
    }

    /// <summary>Textul din tabele, multileadere, leadere, atributele vizibile ale blocurilor si
    /// textele din interiorul blocurilor, cu pozitia si sagetile leaderelor.</summary>
    internal static string TexteToate(Document doc, Dictionary<string, object?> p)
    {
        // Collects text from tables, multileaders, classic leaders, visible block attributes and
        // texts inside block definitions, through one shared cap. Plain DBText and MText at the
        // top level are not listed here; Texte reports those.
        Database db = doc.Database;
        string? cauta = JsonCititor.Text(p, "cauta");
        bool doarModel = ParamBool(p, "doar_model", false);
        // The default cap is 5000 rows.
        int max = ParamMax(p, 5000);
        string? strat = JsonCititor.Text(p, "strat");
        bool doarSelectia = ParamBool(p, "doar_selectia", false);
        HashSet<ObjectId> selectie = doarSelectia ? Selectia(doc) : new HashSet<ObjectId>();

        JsonScriitor j = new JsonScriitor().Obiect().Cheie("texte").Lista();
        int nr = 0;
        bool trunchiat = false;
        // Blank texts are always rejected; with "cauta" set, the text must contain it, ignoring
        // case.
        bool Accept(string? t) => !string.IsNullOrWhiteSpace(t) && (string.IsNullOrEmpty(cauta) || t.IndexOf(cauta, StringComparison.OrdinalIgnoreCase) >= 0);
        // Adauga returns false only when the cap is reached; a rejected text still returns true,
        // so callers keep scanning.
        bool Adauga(Entity sursa, string spatiu, string tip, string? text, Point3d pos, double h)
        {
            // Rows count toward the cap only when actually written.
            if (Accept(text)) { if (nr >= max) { trunchiat = true; return false; } ScrieText(j, sursa, spatiu, tip, text!, pos, h); nr++; }
            return true;
        }
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var (spatiu, tabel) in Spatii(tr, db, doarModel))
            {
                foreach (ObjectId id in tabel)
                {
                    // After any inner loop sets trunchiat, the entity loop stops here; each
                    // remaining space is entered but stops on its first entity.
                    if (trunchiat) break;
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e) continue;
                    // Layer and selection filters test the top-level entity, so texts inside a
                    // block follow the insert's layer.
                    if (!Potriveste(e, strat, selectie, doarSelectia)) continue;

                    if (e is Table tb)
                    {
                        // Celulele de sus in jos, de la stanga la dreapta; pozitia = centrul celulei.
                        double y = tb.Position.Y;
                        // Rows stop as soon as the cap has been reached.
                        for (int r = 0; r < tb.Rows.Count && !trunchiat; r++)
                        {
                            // For example, a table at (0,100) with a first row 10 high and a first
                            // column 30 wide gives a cell center of (15,95); the reported height
                            // is 40% of the row height, here 4.
                            double rh = tb.Rows[r].Height, x = tb.Position.X;
                            for (int c = 0; c < tb.Columns.Count; c++)
                            {
                                double cw = tb.Columns[c].Width;
                                string? txt = null;
                                // A cell whose text cannot be read becomes null and is rejected by
                                // Accept.
                                try { txt = tb.Cells[r, c].TextString; } catch { }
                                // A false result stops this row's columns, and the row loop then
                                // ends through its trunchiat test.
                                if (!Adauga(tb, spatiu, "celula", txt, new Point3d(x + cw / 2, y - rh / 2, 0), rh * 0.4)) break;
                                // x advances for every cell, so empty cells still shift the next
                                // cell's center.
                                x += cw;
                            }
                            y -= rh;
                        }
                        continue;
                    }
                    if (e is MLeader ml)
                    {
                        // TextMLeader returns the content text, its position and a height value.
                        var (txt, pos, h) = TextMLeader(tr, ml);
                        if (Accept(txt))
                        {
                            // This break leaves the entity loop; the check at its top then stops the following
                            // spaces too.
                            if (nr >= max) { trunchiat = true; break; }
                            // The arrow points are computed only for multileaders that are
                            // actually written.
                            ScrieText(j, ml, spatiu, "mleader", txt!, pos, h, SagetiMLeader(ml));
                            nr++;
                        }
                        continue;
                    }
                    if (e is Leader ld) // leader clasic (QLEADER), cu adnotare MText
                    {
                        string? txt = null; Point3d pos = Point3d.Origin; double h = 0;
                        // The text is taken from the leader's MText annotation; any failure leaves
                        // the text null, so the leader is skipped.
                        try { if (!ld.Annotation.IsNull && tr.GetObject(ld.Annotation, OpenMode.ForRead, false) is MText mt) { txt = mt.Text; pos = mt.Location; h = mt.TextHeight; } } catch { }
                        if (Accept(txt))
                        {
                            if (nr >= max) { trunchiat = true; break; }
                            List<Point3d> sg = new List<Point3d>();
                            // The first leader vertex is reported as the arrow point.
                            try { if (ld.NumVertices > 0) sg.Add(ld.VertexAt(0)); } catch { }
                            ScrieText(j, ld, spatiu, "leader", txt!, pos, h, sg);
                            nr++;
                        }
                        continue;
                    }
                    if (e is BlockReference br)
                    {
                        // Invisible attributes are not reported.
                        foreach (ObjectId ida in br.AttributeCollection)
                            if (tr.GetObject(ida, OpenMode.ForRead, false) is AttributeReference atr && !atr.Invisible)
                            {
                                // Multiline attributes are read through their MText form.
                                string? at = atr.IsMTextAttribute ? atr.MTextAttribute.Text : atr.TextString;
                                if (!Adauga(br, spatiu, "atribut", at, atr.Position, atr.Height)) break;
                            }
                        // The insert's own transform maps its definition's texts into drawing
                        // coordinates, starting at depth 0.
                        BlocText(tr, br, br, br.BlockTransform, spatiu, 0, Adauga);
                    }
                }
            }
        }
        return j.GataLista().Bool("trunchiat", trunchiat).GataObiect().ToString();
    }

    /// <summary>Textele (DBText, MText) din definitia blocului, transformate in coordonatele
    /// desenului; blocurile imbricate se parcurg pana la adancimea 2. Sursa raportata e
    /// inserarea de sus.</summary>
    private static void BlocText(Transaction tr, BlockReference sus, BlockReference inserare, Matrix3d m, string spatiu,
                                 int adinc, Func<Entity, string, string?, string?, Point3d, double, bool> adauga)
    {
        // Reports texts from a block definition through the adauga callback, mapping each position
        // through m into drawing coordinates and reporting the top-level insert as the source.
        BlockTableRecord btr;
        try { btr = (BlockTableRecord)tr.GetObject(inserare.BlockTableRecord, OpenMode.ForRead); }
        catch { return; } // definitia nu se poate deschide
        // External references and layout blocks are not read.
        if (btr.IsFromExternalReference || btr.IsLayout) return; // XREF si layout intreg: fara continut util citit

        foreach (ObjectId id in btr)
        {
            // Definitiile de atribute se sar: valorile lor vin din referintele de atribut.
            if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity e || e is AttributeDefinition) continue;
            // Heights are reported as stored in the definition, without the insert's scale. A
            // false callback result stops this level and returns to the caller. Nested inserts are
            // read at depths 1 and 2 only, and each nested transform is combined with m so the
            // parent transform applies last.
            if (e is DBText t) { if (!adauga(sus, spatiu, "text_bloc", t.TextString, t.Position.TransformBy(m), t.Height)) return; }
            else if (e is MText mt) { if (!adauga(sus, spatiu, "text_bloc", mt.Text, mt.Location.TransformBy(m), mt.TextHeight)) return; }
            else if (e is BlockReference imb && adinc < 2) BlocText(tr, sus, imb, imb.BlockTransform.PreMultiplyBy(m), spatiu, adinc + 1, adauga);
        }
    }

    // ------------------------------------------------------------ linii

    /// <summary>Tipul geometric al unei curbe, sau null pentru cele neacceptate.</summary>
    private static string? TipCurba(Curve c)
    {
        // Only the listed curve types are reported by Linii; anything else gets null and is
        // skipped.
        return c switch
        {
            Line => "linie",
            Polyline or Polyline2d or Polyline3d => "polilinie",
            Arc => "arc",
            Circle => "cerc",
            Ellipse => "elipsa",
            Spline => "spline",
            _ => null
        };
    }

    /// <summary>Punctele unei curbe: capetele pentru linii, varfurile pentru polilinii fara bombari,
    /// altfel esantionare uniforma dupa parametru. Lista se rareste pana la cel mult `max` puncte,
    /// pastrand ultimul punct.</summary>
    private static List<Point3d> Puncte(Curve c, int max)
    {
        // Any failure while collecting points leaves the points gathered so far, possibly none.
        List<Point3d> pct = new List<Point3d>();
        try
        {
            // Lines always give exactly two points.
            if (c is Line li)
            {
                pct.Add(li.StartPoint);
                pct.Add(li.EndPoint);
            }
            else if (c is Polyline pl && !HasBulge(pl))
            {
                // A polyline with no bulges gives its vertices exactly, with no sampling.
                for (int i = 0; i < pl.NumberOfVertices; i++) pct.Add(pl.GetPoint3dAt(i));
                // Closed polylines repeat the first vertex at the end, so the point list traces
                // the whole outline.
                if (pl.Closed && pct.Count > 0) pct.Add(pct[0]);
            }
            else
            {
                // At least two samples are taken, so the start and the end are always included.
                int esant = Math.Max(2, max);
                double st = c.StartParam, en = c.EndParam;
                // Samples are evenly spaced in parameter; for example 5 samples over parameters
                // 0..1 give 0, 0.25, 0.5, 0.75 and 1.
                for (int i = 0; i < esant; i++) pct.Add(c.GetPointAtParameter(st + (en - st) * i / (esant - 1)));
            }
        }
        catch { }
        // Short lists are returned unchanged; only polyline vertex lists can exceed max here.
        if (pct.Count <= max) return pct;

        // Thinning example: 120 points with max 50 give pas = ceil(120 / 49) = 3, keeping indices
        // 0, 3, … 117 (40 points) plus the last point, 41 in all.
        int pas = (int)Math.Ceiling(pct.Count / (double)(max - 1));
        List<Point3d> redus = new List<Point3d>();
        for (int i = 0; i < pct.Count - 1; i += pas) redus.Add(pct[i]);
        // The last point is always kept, so the thinned outline still ends where the curve ends.
        redus.Add(pct[pct.Count - 1]);
        return redus;
    }

    /// <summary>
    /// A bulge counts only when its size is above 1e-9, so tiny rounding leftovers count as
    /// straight.
    /// </summary>
    private static bool HasBulge(Polyline pl)
    {
        for (int i = 0; i < pl.NumberOfVertices; i++)
            if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9) return true;
        return false;
    }

    /// <summary>Latimea unei linii: doar polilinii cu latime constanta nenula; NaN altfel.</summary>
    private static double Latime(Curve c)
    {
        // Only lightweight polylines with vertices can have a width; every other curve gives NaN.
        if (c is not Polyline pl || pl.NumberOfVertices == 0) return double.NaN;
        try
        {
            double l0 = pl.GetStartWidthAt(0);
            // Every segment's start and end width must equal the first start width within 1e-9; a
            // tapered or varying polyline gives NaN.
            for (int i = 0; i < pl.NumberOfVertices; i++)
                if (Math.Abs(pl.GetStartWidthAt(i) - l0) > 1e-9 || Math.Abs(pl.GetEndWidthAt(i) - l0) > 1e-9)
                    return double.NaN;
            // A zero width also gives NaN, so "latime" appears only for a real constant width.
            return l0 > 1e-9 ? l0 : double.NaN;
        }
        catch { return double.NaN; }
    }

    private static string CuloareText(Entity e)
    {
        // ByLayer/ByBlock se emit simbolic, ca sa poata fi recreate fidel.
        Autodesk.AutoCAD.Colors.Color c = e.Color;
        // Layer and block references are emitted symbolically.
        if (c.IsByLayer) return "ByLayer";
        if (c.IsByBlock) return "ByBlock";
        // Index colors are written as their ACI number, for example "1".
        if (c.IsByAci) return c.ColorIndex.ToString();
        // True colors become #RRGGBB in hexadecimal; for example 255, 128, 0 gives "#FF8000".
        return "#" + c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2");
    }

    /// <summary>Liniile desenului pe spatii, cu puncte esantionate, lungime, arie daca sunt inchise,
    /// bombari, latime, tip de linie, culoare, mijloc si dreptunghi de inconjurare. Se poate
    /// restrange la o lista de straturi (`straturi`), la un fragment de nume de strat (`strat`)
    /// sau la selectia curenta (`doar_selectia`).</summary>
    internal static string Linii(Document doc, Dictionary<string, object?> p)
    {
        Database db = doc.Database;
        string? strat = JsonCititor.Text(p, "strat");
        // Exact layer names are matched case-insensitively; an empty set disables this filter.
        HashSet<string> straturi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only string entries of "straturi" are kept; other values are ignored.
        if (p is not null && p.TryGetValue("straturi", out object? stv) && stv is List<object?> lstv)
            foreach (string s in lstv.OfType<string>()) straturi.Add(s);
        bool doarSelectia = ParamBool(p, "doar_selectia", false);
        bool doarModel = ParamBool(p, "doar_model", true);
        // The cap on curves is 1..20000, default 5000.
        int max = Math.Max(1, Math.Min(20000, JsonCititor.Intreg(p, "max") ?? 5000));
        // Points per curve are clamped to 2..200, default 50.
        int esant = Math.Max(2, Math.Min(200, JsonCititor.Intreg(p, "puncte_max") ?? 50));
        HashSet<ObjectId> selectie = doarSelectia ? Selectia(doc) : new HashSet<ObjectId>();

        JsonScriitor j = new JsonScriitor().Obiect().Cheie("linii").Lista();
        int nr = 0;
        bool trunchiat = false;
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var (spatiu, tabel) in Spatii(tr, db, doarModel))
            {
                foreach (ObjectId id in tabel)
                {
                    // Only curves are considered; other entities are skipped before any filter.
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Curve c) continue;
                    if (doarSelectia && !selectie.Contains(id)) continue;
                    // The layer list and the "strat" fragment both apply when both are given.
                    if (straturi.Count > 0 && !straturi.Contains(c.Layer)) continue;
                    if (!string.IsNullOrEmpty(strat) && c.Layer.IndexOf(strat, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string? tip = TipCurba(c);
                    if (tip is null) continue; // alte curbe (raze, xline, leadere...) nu se raporteaza
                    // The cap is tested after every filter, so only reported curves count.
                    if (nr >= max) { trunchiat = true; break; }

                    // Points are computed before writing, capped by the per-curve limit.
                    List<Point3d> pct = Puncte(c, esant);
                    j.Obiect().Text("handle", c.Handle.ToString()).Text("strat", c.Layer).Text("spatiu", spatiu)
                        .Text("tip", tip).Numar("lungime", Lungime(c), 4);
                    {
                        // The same closed test as in Cantitati; area is added only for closed
                        // curves and omitted if it cannot be read.
                        bool inchisa = Inchisa(c);
                        j.Bool("inchisa", inchisa);
                        if (inchisa) try { j.Numar("arie", Math.Abs(c.Area), 4); } catch { }
                    }
                    // Bombarile segmentelor de polilinie (arce), pe varf.
                    if (c is Polyline plb && HasBulge(plb))
                    {
                        j.Cheie("bombari").Lista();
                        // Bulges are written with six decimals here, one per vertex in vertex
                        // order.
                        for (int i = 0; i < plb.NumberOfVertices; i++) j.Numar(plb.GetBulgeAt(i), 6);
                        j.GataLista();
                    }
                    // Latimea constanta a poliliniei, daca exista.
                    double lat = Latime(c);
                    // "latime" appears only for a constant, non-zero polyline width.
                    if (!double.IsNaN(lat)) j.Numar("latime", lat, 4);
                    // Tipul de linie si culoarea entitatii.
                    j.Text("tip_linie", c.Linetype).Text("culoare", CuloareText(c));
                    j.Cheie("puncte").Lista();
                    // Points are written as [x, y] pairs in curve order.
                    foreach (Point3d pt in pct) ScriePunct(j, pt.X, pt.Y);
                    j.GataLista();
                    // Punctul de la jumatatea lungimii.
                    try { Point3d md = c.GetPointAtDist(Lungime(c) / 2); j.Cheie("mijloc"); ScriePunct(j, md.X, md.Y); }
                    catch { }
                    // Curves whose extents cannot be read get no "bbox" key.
                    try
                    {
                        // Dreptunghiul de inconjurare (xmin, ymin, xmax, ymax).
                        Extents3d ext = c.GeometricExtents;
                        // The box is written as [xmin, ymin, xmax, ymax].
                        j.Cheie("bbox").Lista().Numar(ext.MinPoint.X, 4).Numar(ext.MinPoint.Y, 4)
                            .Numar(ext.MaxPoint.X, 4).Numar(ext.MaxPoint.Y, 4).GataLista();
                    }
                    catch { }
                    j.GataObiect();
                    // The count increases only after the curve's object is closed.
                    nr++;
                }
                if (trunchiat) break;
            }
        }
        return j.GataLista().Bool("trunchiat", trunchiat).GataObiect().ToString();
    }

    // ------------------------------------------------------------ arata

    /// <summary>Selecteaza obiectele date prin handle, face zoom pe ele si le evidentiaza;
    /// intoarce cate au fost aratate si handle-urile negasite.</summary>
    internal static string Arata(Document doc, Dictionary<string, object?> p)
    {
        // Selects, zooms to and marks the objects given by handle, and reports how many were
        // shown.
        List<string> handles = new List<string>();
        if (p is not null && p.TryGetValue("handles", out object? hs) && hs is List<object?> ls)
            foreach (object? o in ls)
            {
                string? h = Convert.ToString(o);
                // Blank entries are dropped and the rest are trimmed.
                if (!string.IsNullOrWhiteSpace(h)) handles.Add(h!.Trim()); // lista de handle-uri (din linii, blocuri, texte...)
            }
        // Without any usable handle the call throws instead of returning JSON.
        if (handles.Count == 0) throw new ArgumentException("da `handles` (din linii, blocuri, texte...)");

        // Selecteaza's JSON result is discarded; the call is made only to select the objects and
        // zoom to them. The handles are passed as List<object?> because that is the type
        // Selecteaza checks for.
        Selecteaza(doc, new Dictionary<string, object?> { ["handles"] = handles.Cast<object?>().ToList(), ["zoom"] = true });
        List<string> nuGasite = new List<string>();
        // The not-found list and the count reported here come from Marcaje.Evidentiaza, not from
        // Selecteaza.
        int nr = Marcaje.Evidentiaza(doc, handles, JsonCititor.Text(p, "culoare"), nuGasite);
        JsonScriitor j = new JsonScriitor().Obiect().Intreg("aratate", nr).Cheie("negasite").Lista();
        foreach (string h in nuGasite) j.Text(h);
        return j.GataLista().GataObiect().ToString();
    }

    /// <summary>
    /// Per-layer totals built by Cantitati, one instance per layer, and written out field by field.
    /// </summary>
    private class Strat
    {
        /// <summary>
        /// Every matching entity except viewports.
        /// </summary>
        public int Entitati;
        /// <summary>
        /// Number of curves that Inchisa reports as closed.
        /// </summary>
        public int Inchise;
        /// <summary>
        /// Number of block inserts on the layer.
        /// </summary>
        public int Blocuri;
        /// <summary>
        /// Number of hatches on the layer.
        /// </summary>
        public int Hasuri;
        /// <summary>
        /// Sum of curve lengths, open and closed.
        /// </summary>
        public double Lungime;
        /// <summary>
        /// Sum of the absolute areas of closed curves.
        /// </summary>
        public double ArieInchise;
        /// <summary>
        /// Sum of hatch areas that could be read.
        /// </summary>
        public double ArieHasuri;
    }
}
