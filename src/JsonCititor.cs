/*
 * Parses JSON text by recursive descent, with one index shared by reference among the helpers.
 * Obiect demands an object at the top and nothing after it. Valoare picks the kind of value from
 * its first character and recurses for object members and array items, and Sir decodes a quoted
 * string. Each helper leaves the index just past what it read, so the caller skips whitespace with
 * Spatii and then tests the next character. Text, Bool and Intreg read typed values out of a
 * parsed object without throwing.
 */
using System.Globalization;
using System.Text;

namespace BriveTro.AutoCad;

/// <summary>
/// Cititorul JSON al add-in-ului: obiectele devin Dictionary&lt;string, object?&gt;, listele
/// List&lt;object?&gt;, numerele double; textul stricat dă FormatException.
/// </summary>
internal static class JsonCititor
{
    public static Dictionary<string, object?> Obiect(string json)
    {
        // Null input is treated as empty text, so it fails the check below with FormatException,
        // like any text that does not start with '{'.
        json ??= "";
        int i = 0;
        Spatii(json, ref i);
        if (i >= json.Length || json[i] != '{') throw new FormatException("JSON-ul nu incepe cu un obiect");
        // The cast holds because the first character is '{', for which Valoare always returns a
        // dictionary or throws.
        var o = (Dictionary<string, object?>)Valoare(json, ref i)!;
        Spatii(json, ref i);
        // Rejects trailing text: for "{} x" the index stops at 3, and the message names that
        // position.
        if (i < json.Length) throw new FormatException($"text in plus dupa JSON, la {i}");
        return o;
    }

    /// <summary>Niciodată null: "" pentru cheie lipsă sau null; numerele și bool-urile ca text invariant.</summary>
    public static string Text(Dictionary<string, object?>? p, string cheie) =>
        p != null && p.TryGetValue(cheie, out var v) ? v switch
        {
            string s => s,
            bool b => b ? "true" : "false",
            double d => d.ToString(CultureInfo.InvariantCulture),
            _ => ""
        } : "";

    /// <summary>
    /// Only a JSON boolean counts; the string "true" or a number gives null.
    /// </summary>
    public static bool? Bool(Dictionary<string, object?>? p, string cheie) =>
        p != null && p.TryGetValue(cheie, out var v) && v is bool b ? b : null;

    /// <summary>Null când lipsește sau nu e un număr întreg care încape în int.</summary>
    public static int? Intreg(Dictionary<string, object?>? p, string cheie) =>
        p != null && p.TryGetValue(cheie, out var v) && v is double d && d == Math.Floor(d)
        && d >= int.MinValue && d <= int.MaxValue ? (int)d : null;

    private static void Spatii(string s, ref int i)
    {
        while (i < s.Length && s[i] is ' ' or '\t' or '\r' or '\n') i++;
    }

    private static FormatException Gresit(string s, int i) =>
        new(i < s.Length ? $"JSON gresit la {i}: „{s[i]}”" : "JSON-ul se termina prea devreme");

    private static object? Valoare(string s, ref int i)
    {
        Spatii(s, ref i);
        if (i >= s.Length) throw Gresit(s, i);
        switch (s[i])
        {
            case '{':
                var o = new Dictionary<string, object?>();
                i++; Spatii(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Spatii(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Gresit(s, i);
                    string k = Sir(s, ref i);
                    Spatii(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Gresit(s, i);
                    i++;
                    // A repeated key keeps its last value.
                    o[k] = Valoare(s, ref i);
                    Spatii(s, ref i);
                    // After a comma the loop requires a quoted key, so a trailing comma as in
                    // {"a":1,} is an error.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return o; }
                    throw Gresit(s, i);
                }
            case '[':
                var l = new List<object?>();
                i++; Spatii(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Valoare(s, ref i));
                    Spatii(s, ref i);
                    // A trailing comma fails here too: Valoare then meets ']', finds neither a
                    // literal nor number characters, and throws.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw Gresit(s, i);
                }
            case '"':
                return Sir(s, ref i);
        }
        foreach (var (cuvint, val) in new (string, object?)[] { ("true", true), ("false", false), ("null", null) })
            if (string.CompareOrdinal(s, i, cuvint, 0, cuvint.Length) == 0) { i += cuvint.Length; return val; }
        int start = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] is '-' or '+' or '.' or 'e' or 'E')) i++;
        if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            throw Gresit(s, start);
        // Every number comes back as a double, integers included; Intreg later checks that it is
        // whole and fits an int.
        return d;
    }

    private static string Sir(string s, ref int i)
    {
        var sb = new StringBuilder();
        i++;
        while (true)
        {
            if (i >= s.Length) throw Gresit(s, i);
            char c = s[i++];
            if (c == '"') return sb.ToString();
            // Raw control characters below space are refused inside a string; they must be
            // escaped.
            if (c < ' ') throw Gresit(s, i - 1);
            if (c != '\\') { sb.Append(c); continue; }
            if (i >= s.Length) throw Gresit(s, i);
            c = s[i++];
            switch (c)
            {
                case '"': case '\\': case '/': sb.Append(c); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'u' when i + 4 <= s.Length && ushort.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort u):
                    sb.Append((char)u); i += 4; break;
                default: throw Gresit(s, i - 1);
            }
        }
    }
}
