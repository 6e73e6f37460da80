/*
 * Builds a searchable catalog of DWG block pieces from two roots: the DesignCenter folder under
 * the running AutoCAD's Sample directory, and a user folder in My Documents. Index reads every
 * DesignCenter DWG and lists its named blocks, but lists each user DWG as one whole-file piece,
 * caching the list for 10 minutes. Cauta scores pieces against keywords or resolves one by id, and
 * returns JSON. Defineste brings a chosen piece's block definition into a target drawing inside
 * the caller's transaction, locating its file again through Radacini.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace BriveTro.AutoCad;

/// <summary>
/// Biblioteca de blocuri — cataloagele DesignCenter (și ale utilizatorului) văzute ca un
/// catalog de piese: se indexează (cache 10 min), apoi AI-ul caută și plasează orice.
/// </summary>
static class BibliotecaBlocuri
{
    /// <summary>
    /// Id is built as "dc:" + relative file + "|" + block name, or "usr:" + relative file, so the
    /// same block name in two files gives distinct ids.
    /// </summary>
    internal sealed class Piesa
    {
        public string Id;       // sursa:fisier[|bloc]
        public string Nume;
        public string Fisier;   // relativ la rădăcina ei
        public string Sursa;    // dc | usr
        public string Bloc;     // numele în blocuri; null pentru DWG întreg
        public string Cauta;    // textul de căutare, fără diacritice, în minuscule
    }

    /// <summary>
    /// Cached index shared by every lookup; _indexatLa is the UTC time it was built.
    /// </summary>
    static List<Piesa> _index;
    static DateTime _indexatLa;

    static IEnumerable<(string sursa, string cale)> Radacini()
    {
        // DesignCenter — din directorul Sample al instalării curente.
        string dosarAutoCad = null;
        // Reading the main module can throw; the error is swallowed and the DesignCenter root is
        // then skipped.
        try { dosarAutoCad = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName); }
        catch { }
        if (dosarAutoCad != null && Directory.Exists(Path.Combine(dosarAutoCad, "Sample")))
        {
            // Only the first Sample subfolder that contains DesignCenter is yielded; the break
            // stops the search.
            foreach (var d in Directory.GetDirectories(Path.Combine(dosarAutoCad, "Sample")))
                if (Directory.Exists(Path.Combine(d, "DesignCenter")))
                {
                    yield return ("dc", Path.Combine(d, "DesignCenter"));
                    break;
                }
        }

        // DWG-urile utilizatorului — Documente\Brivetro\Blocuri.
        var usr = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Brivetro", "Blocuri");
        if (Directory.Exists(usr))
            yield return ("usr", usr);
    }

    static string FaraDiacritice(string s)
    {
        // FormD splits a letter such as ă into a base letter plus a non-spacing mark, which is
        // dropped, so "Ușă" becomes "usa".
        string d = (s ?? "").Normalize(System.Text.NormalizationForm.FormD);
        var b = new System.Text.StringBuilder();
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                b.Append(char.ToLowerInvariant(c));
        return b.ToString();
    }

    internal static List<Piesa> Index()
    {
        // A list younger than 10 minutes is returned as is, so files added or removed meanwhile
        // stay unseen until it expires.
        if (_index != null && (DateTime.UtcNow - _indexatLa).TotalMinutes < 10) return _index;
        var lst = new List<Piesa>();
        foreach (var (sursa, radacina) in Radacini())
        {
            // DesignCenter is scanned only at its top level, while the user folder is scanned
            // recursively.
            foreach (var f in Directory.EnumerateFiles(radacina, "*.dwg",
                         sursa == "dc" ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories))
            {
                string rel = f[radacina.Length..].TrimStart('\\', '/').Replace('\\', '/');
                if (sursa == "usr")
                {
                    string nume = Path.GetFileNameWithoutExtension(f);
                    lst.Add(new Piesa
                    {
                        Id = "usr:" + rel, Nume = nume, Fisier = rel, Sursa = "usr",
                        Cauta = FaraDiacritice(nume + " " + rel)
                    });
                    // User DWGs are never opened while indexing; the file name stands in for the
                    // block name.
                    continue;
                }
                try
                {
                    // Each DWG is read in a side database without a document; a failure is logged
                    // and skips only that file.
                    using (var src = new Database(false, true))
                    {
                        src.ReadDwgFile(f, FileOpenMode.OpenForReadAndAllShare, true, "");
                        using (var tr = src.TransactionManager.StartOpenCloseTransaction())
                        {
                            var bt = (BlockTable)tr.GetObject(src.BlockTableId, OpenMode.ForRead);
                            foreach (ObjectId id in bt)
                            {
                                var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                                // Layouts, anonymous, xref and xref-dependent records, and names
                                // starting with "*" are not offered as pieces.
                                if (btr.IsLayout || btr.IsAnonymous || btr.IsFromExternalReference
                                    || btr.IsDependent || btr.Name.StartsWith("*")) continue;
                                lst.Add(new Piesa
                                {
                                    Id = "dc:" + rel + "|" + btr.Name, Nume = btr.Name, Fisier = rel,
                                    Sursa = "dc", Bloc = btr.Name,
                                    Cauta = FaraDiacritice(btr.Name + " " + Path.GetFileNameWithoutExtension(f))
                                });
                            }
                        }
                    }
                }
                catch (Exception e) { Jurnal.Scrie("biblioteca blocuri: " + rel + ": " + e.Message); }
            }
        }
        // The timestamp is set only after a full scan, so an exception thrown outside the per-file
        // catch leaves the previous cache in place.
        _index = lst; _indexatLa = DateTime.UtcNow;
        Jurnal.Scrie("biblioteca blocuri: " + lst.Count + " piese");
        return lst;
    }

    /// <summary>Găsește o piesă exact după id-ul ei, altfel după nume (depășește limita de rezultate a căutării).</summary>
    internal static Piesa Gaseste(string id) =>
        Index().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? Index().FirstOrDefault(x => string.Equals(x.Nume, id, StringComparison.OrdinalIgnoreCase));

    static string CaleaFisierului(Piesa p)
    {
        // First throws if the piece's source root no longer exists.
        var r = Radacini().First(x => x.sursa == p.Sursa);
        return Path.Combine(r.cale, p.Fisier.Replace('/', '\\'));
    }

    /// <summary>Caută piese. parametri: {"obiect": id} pentru piesă exactă (depășește limita),
    /// {"cauta": [termeni], "max": n} pentru căutare după cuvinte cheie.
    /// Fără niciunul, returnează un rezumat al pieselor pe directoare.</summary>
    internal static string Cauta(Dictionary<string, object> p)
    {
        var index = Index();
        // JSON numbers arrive as double; the limit is clamped to 1..50 and defaults to 12, so
        // "max": 80 gives 50 and 0 gives 1.
        int max = Math.Max(1, Math.Min(50, p.TryGetValue("max", out var m) && m is double d ? (int)d : 12));
        var j = new JsonScriitor().Obiect();
        string obiect = JsonCititor.Text(p, "obiect");
        var termeni = (p.TryGetValue("cauta", out var c) && c is List<object> ts
            ? ts.OfType<string>().Select(FaraDiacritice).Where(t => t.Length > 0).ToList()
            : new List<string>());

        IEnumerable<Piesa> rez;
        // An exact id or name gives at most one result. For keywords, each term scores 3 if found
        // in the name, otherwise 1 if found in the name-plus-file text. So two terms, one in the
        // name and one only in the file name, score 4. Ties go to the shorter name.
        if (obiect.Length > 0) rez = new[] { Gaseste(obiect) }.Where(x => x != null);
        else if (termeni.Count > 0)
            rez = index.Select(x => (x, sc: termeni.Sum(t =>
                    FaraDiacritice(x.Nume).Contains(t) ? 3 : x.Cauta.Contains(t) ? 1 : 0)))
                .Where(z => z.sc > 0).OrderByDescending(z => z.sc).ThenBy(z => z.x.Nume.Length)
                .Select(z => z.x).ToList();
        else
        {
            // fără cuvinte de căutare — rezumat pe directoare.
            j.Intreg("total", index.Count).Cheie("pe_fisiere").Obiect();
            // Groups by source and first path segment, so "usi/a.dwg" counts under "usr:usi", and
            // a top-level DesignCenter file under its own file name.
            foreach (var g in index.GroupBy(x => x.Sursa + ":" + x.Fisier.Split('/')[0]))
                j.Intreg(g.Key, g.Count());
            return j.GataObiect().GataObiect().ToString();
        }
        var lst = rez.ToList();
        j.Intreg("total", lst.Count).Cheie("rezultate").Lista();
        // "total" reports every match, while only the first max matches are listed.
        foreach (var x in lst.Take(max))
            j.Obiect().Text("id", x.Id).Text("nume", x.Nume).Text("fisier", x.Fisier)
             .Text("sursa", x.Sursa == "dc" ? "DesignCenter" : "Documente\\Brivetro\\Blocuri").GataObiect();
        return j.GataLista().GataObiect().ToString();
    }

    /// <summary>Definește blocul piesei în desen, dacă nu există deja, și întoarce numele lui.</summary>
    internal static string Defineste(Database db, Transaction tr, Piesa p)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Any existing block with the same name is reused as is, even when its contents differ
        // from the library file.
        if (bt.Has(p.Nume)) return p.Nume; // definit deja în desen
        string fis = CaleaFisierului(p);
        using (var src = new Database(false, true))
        {
            src.ReadDwgFile(fis, FileOpenMode.OpenForReadAndAllShare, true, "");
            // A user piece is the whole drawing, inserted as a block named after the file.
            if (p.Sursa == "usr")
            {
                // DWG-ul întreg e piesa — numele = numele fișierului, nu al interiorului.
                db.Insert(p.Nume, src, true);
                return p.Nume;
            }
            ObjectId srcId;
            using (var trSursa = src.TransactionManager.StartOpenCloseTransaction())
            {
                var btSursa = (BlockTable)trSursa.GetObject(src.BlockTableId, OpenMode.ForRead);
                // The index may be up to 10 minutes old, so the block may have vanished from the
                // file since indexing.
                if (!btSursa.Has(p.Bloc)) throw new InvalidOperationException("blocul „" + p.Bloc + "” nu mai e in " + p.Fisier);
                srcId = btSursa[p.Bloc];
            }
            var ids = new ObjectIdCollection(); ids.Add(srcId);
            // With Ignore, records that already exist in the target drawing under the same name
            // keep their current definitions.
            src.WblockCloneObjects(ids, db.BlockTableId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
        }
        return p.Nume;
    }
}
