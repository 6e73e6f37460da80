using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace BriveTro.AutoCad
{
    /// <summary>Operațiile cu efect asupra desenului: se propun mai întâi și
    /// se execută abia la aprobare.</summary>
    internal static partial class Modificari
    {
        /// <summary>Propunerile în așteptare, după codul lor.</summary>
        private static readonly Dictionary<string, Propunere> Propuneri = new Dictionary<string, Propunere>();

        /// <summary>Tipuri de operație adnotative.</summary>
        private static readonly string[] TipuriAdnotari = { "lant_cote", "cota_nivel", "mleader", "mtext", "tabel" };

        /// <summary>Tipurile de operație care desenează sau transformă forme.</summary>
        private static readonly string[] TipuriDesen = {
            "cerc", "arc", "dreptunghi", "paralela", "copiaza", "multiplica",
            "oglindeste", "roteste", "scaleaza"
        };
        /// <summary>
        /// Operation type names checked as a group, like the annotation and drawing lists above.
        /// </summary>
        private static readonly string[] TipuriPlanse = { "cartus", "plansa", "desen", "cartus_completeaza" };

        /// <summary>Celulele cartușului: cheia, eticheta, rândul (0..6) și
        /// marginile stânga/dreapta ale celulei.</summary>
        private static readonly (string Atrib, string Eticheta, int Rand, double X, double XDreapta)[] Celule = {
            ("elaborator", "Elaborator", 0, 0, 120),
            ("nr_inmatriculare", "Nr. înmatriculare", 0, 120, 180),
            ("beneficiar", "Beneficiar", 1, 0, 180),
            ("proiect", "Proiect", 2, 0, 130),
            ("nr_proiect", "Nr. proiect", 2, 130, 180),
            ("amplasament", "Amplasament", 3, 0, 130),
            ("faza", "Faza", 3, 130, 180),
            ("titlu", "Titlul planșei", 4, 0, 130),
            ("nr_plansa", "Nr. planșei", 4, 130, 180),
            ("scara", "Scara", 5, 0, 90),
            ("data", "Data", 5, 90, 180),
            ("sef_proiect", "Șef proiect", 6, 0, 45),
            ("proiectat", "Proiectat", 6, 45, 90),
            ("desenat", "Desenat", 6, 90, 135),
            ("verificat", "Verificat", 6, 135, 180)
        };
        /// <summary>
        /// Paper sizes in millimetres as (longer side, shorter side). Each size is the one before
        /// it halved across its long side: A0's 1189 halved gives A1's 594, and A1's long side of
        /// 841 is A0's short side.
        /// </summary>
        private static readonly Dictionary<string, (double Lunga, double Scurta)> Formate = new Dictionary<string, (double Lunga, double Scurta)> {
            ["A0"] = (1189, 841), ["A1"] = (841, 594), ["A2"] = (594, 420), ["A3"] = (420, 297), ["A4"] = (297, 210)
        };
        /// <summary>
        /// Common scale denominators in ascending order, where 1 means 1:1 and 10000 means 1:10000.
        /// </summary>
        private static readonly int[] ScariUzuale = { 1, 2, 5, 10, 20, 25, 50, 75, 100, 200, 250, 500, 1000, 2000, 2500, 5000, 10000 };

        /// <summary>Tipurile pentru operația compusă `schita`.</summary>
        private static readonly string[] TipuriSchita = {
            "pereti", "usa", "fereastra", "incapere", "scara_forma", "gol_placa", "text_schita"
        };

        /// <summary>Straturile canonice ale schiței, fiecare cu culoarea ei
        /// (index de culoare AutoCAD).</summary>
        private static readonly Dictionary<string, short> StraturiSchita = new Dictionary<string, short> {
            ["A-PERETI"] = 7, ["A-USI"] = 3, ["A-FERESTRE"] = 4, ["A-INCAPERI"] = 2,
            ["A-SCARI"] = 6, ["A-GOLURI"] = 1, ["A-TEXT"] = 7
        };

        /// <summary>Tipurile de operație de setări și acțiunile permise fiecăruia.</summary>
        private static readonly Dictionary<string, string[]> ActiuniSetare = new Dictionary<string, string[]> {
            ["unitati"] = new[] { "modifica" },
            ["straturi"] = new[] { "creeaza", "modifica", "sterge" },
            ["tipuri_linie"] = new[] { "incarca", "modifica" },
            ["stiluri_text"] = new[] { "creeaza", "modifica" },
            ["stiluri_cota"] = new[] { "creeaza", "modifica" },
            ["stari_straturi"] = new[] { "salveaza", "restaureaza", "sterge" },
            ["proprietati_desen"] = new[] { "modifica" },
            ["curente"] = new[] { "modifica" },
            ["import_atribute"] = new[] { "importa" },
            ["sablon"] = new[] { "salveaza" }
        };
        /// <summary>Alias-uri pentru numele tipurilor de setări.</summary>
        private static readonly Dictionary<string, string> Aliasuri = new Dictionary<string, string> {
            ["combinatii_straturi"] = "stari_straturi",
            ["info_proiect"] = "proprietati_desen",
            ["implicite"] = "curente"
        };
        /// <summary>Capacități fără echivalent într-un desen AutoCAD 2D, cu
        /// explicația lor.</summary>
        private static readonly Dictionary<string, string> FaraEchivalent = new Dictionary<string, string> {
            ["creioane"] = "în AutoCAD grosimile și culorile de tipărire țin de stilul de tipărire (.ctb / .stb), ales în Page Setup",
            ["materiale"] = "un desen AutoCAD 2D n-are materiale de construcție: hașurile și straturile țin locul lor",
            ["compozite"] = "un desen AutoCAD 2D n-are tipuri compuse: pereții sunt linii (paralela, cu operația `paralela`)",
            ["hasuri"] = "modelele de hașură (.pat) se aleg la operația `hasura`; AutoCAD nu le ține ca atribute ale desenului",
            ["etaje"] = "un desen AutoCAD n-are etaje: fiecare nivel e de obicei alt desen sau alt strat"
        };
        /// <summary>Grosimile de linie AutoCAD, în sutimi de mm.</summary>
        private static readonly int[] Grosimi = { 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };
        /// <summary>Tipurile de elemente importabile.</summary>
        private static readonly string[] TipuriImport = { "straturi", "tipuri_linie", "stiluri_text", "stiluri_cota", "blocuri", "stiluri_multileader", "stiluri_tabel" };

        /// <summary>O operație propusă: tipul, descrierea, parametrii și
        /// obiectele (handle-uri) la care se referă.</summary>
        private sealed class Op
        {
            public string Tip;
            public string Descriere;
            /// <summary>De ce e periculoasă, dacă e.</summary>
            public string Atentie;
            public Dictionary<string, object> P;
            /// <summary>
            /// Starts empty rather than null, so an operation with no referenced objects needs no
            /// null check.
            /// </summary>
            public List<string> Handles = new List<string>();
        }

        /// <summary>O propunere în așteptare: operațiile, expirarea și desenul
        /// în care a fost propusă.</summary>
        private sealed class Propunere
        {
            public List<Op> Ops;
            public DateTime Pana;
            public string Desen;
            /// <summary>Spațiul (layout-ul) în care s-a propus.</summary>
            public ObjectId Spatiu;
        }

        /// <summary>Un tronson de perete, cu fețele lui, stratul și hașura
        /// observate în el.</summary>
        private sealed class Seg
        {
            public Point2d S, E, A0, A1, B0, B1;
            public double DA, DB;
            public string Pl, Ha;
            /// <summary>
            /// Unit direction from S to E. S and E must differ, because a zero-length segment has
            /// no direction to normalise.
            /// </summary>
            public Vector2d U { get { return (E - S).GetNormal(); } }
            /// <summary>
            /// U turned 90° counter-clockwise, so N points to the left of S→E. For example, U =
            /// (1,0) gives N = (0,1).
            /// </summary>
            public Vector2d N { get { return new Vector2d(-U.Y, U.X); } }
            public double L { get { return S.GetDistanceTo(E); } }
            /// <summary>
            /// Point t units along the axis from S and d units along N; a negative d lands on the
            /// right side. With S = (0,0) and E = (10,0), P(4, 2) = (4, 2) and P(4, -2) = (4, -2).
            /// </summary>
            public Point2d P(double t, double d) { return S + (U * t) + (N * d); }
        }

        /// <summary>
        /// Reads entry i as a double with the invariant culture, so a text value such as "2.5"
        /// parses the same where decimals are written with a comma. An index outside the array, or
        /// text that is not numeric, throws.
        /// </summary>
        private static double ValoareNumerica(int i, ref RezultatValori a)
        {
            return Convert.ToDouble(a.Valori[i].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Auto layout lets the runtime order the fields, so a struct laid out this way cannot be
        /// passed to native code.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct RezultatValori
        {
            public TypedValue[] Valori;
        }
    }
}
