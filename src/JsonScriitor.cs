using System.Globalization;
using System.Text;

namespace BriveTro.AutoCad;

/// <summary>
/// Scriitorul JSON al add-in-ului, într-o singură trecere: fiecare metodă întoarce același
/// scriitor, virgulele le pune el, textele le escapează.
/// </summary>
internal sealed class JsonScriitor
{
    private readonly StringBuilder _sb = new();
    /// <summary>înaintea următoarei valori sau chei trebuie o virgulă</summary>
    private bool _virgula;

    public JsonScriitor Obiect() => Incepe("{");
    public JsonScriitor Lista() => Incepe("[");
    public JsonScriitor GataObiect() => Inchide('}');
    public JsonScriitor GataLista() => Inchide(']');

    /// <summary>Cheia unui obiect; valoarea urmează cu altă metodă.</summary>
    public JsonScriitor Cheie(string cheie) => Incepe(Sir(cheie) + ":");

    public JsonScriitor Text(string cheie, string? valoare) => Cheie(cheie).Text(valoare);
    public JsonScriitor Text(string? valoare) => Brut(valoare == null ? "null" : Sir(valoare));
    public JsonScriitor Numar(string cheie, double v, int zecimale) => Cheie(cheie).Numar(v, zecimale);

    /// <summary>Rotunjit la atâtea zecimale; NaN și infinitul nu există în JSON, se scriu null.</summary>
    public JsonScriitor Numar(double v, int zecimale) =>
        Brut(double.IsNaN(v) || double.IsInfinity(v) ? "null"
            : v.ToString("0." + new string('#', zecimale), CultureInfo.InvariantCulture));

    public JsonScriitor Intreg(string cheie, long v) => Cheie(cheie).Brut(v.ToString(CultureInfo.InvariantCulture));
    public JsonScriitor Bool(string cheie, bool v) => Cheie(cheie).Bool(v);
    public JsonScriitor Bool(bool v) => Brut(v ? "true" : "false");
    public JsonScriitor Nul() => Brut("null");

    /// <summary>O valoare JSON gata scrisă (de exemplu alt scriitor).</summary>
    public JsonScriitor Brut(string json)
    {
        if (_virgula) _sb.Append(',');
        _sb.Append(json);
        _virgula = true;
        return this;
    }

    public override string ToString() => _sb.ToString();

    /// <summary>un început după care nu vine virgulă: acolada, paranteza sau o cheie</summary>
    private JsonScriitor Incepe(string s)
    {
        Brut(s);
        _virgula = false;
        return this;
    }

    private JsonScriitor Inchide(char c)
    {
        _sb.Append(c);
        _virgula = true;
        return this;
    }

    private static string Sir(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (char c in s)
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        return sb.Append('"').ToString();
    }
}
