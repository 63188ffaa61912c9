/*
 * Converts between JSON text and plain values. Parse walks the string with one index passed by
 * ref, each helper leaving it just past what it consumed, and returns dictionaries, lists,
 * strings, bools, doubles or null. Write recurses through W, picking the JSON form from the
 * value's runtime type and indenting two more spaces per nesting level when pretty is set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FairyRace
{
    /// <summary>Tiny JSON reader/writer. Objects are Dictionary&lt;string,object&gt;, arrays are List&lt;object&gt;.</summary>
    public static class FefJson
    {
        public static object Parse(string s) { int i = 0; return Value(s, ref i); }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Value(string s, ref int i)
        {
            // Empty or all-whitespace input yields null.
            Ws(s, ref i); if (i >= s.Length) return null;
            char c = s[i];
            // The i++ after the key skips the colon and the one after the loop skips the closing
            // brace; neither character is checked. A repeated key keeps its last value.
            if (c == '{') { i++; var d = new Dictionary<string, object>(); Ws(s, ref i); if (s[i] == '}') { i++; return d; } while (true) { Ws(s, ref i); string k = Str(s, ref i); Ws(s, ref i); i++; d[k] = Value(s, ref i); Ws(s, ref i); if (s[i] == ',') { i++; continue; } break; } i++; return d; }
            if (c == '[')
            {
                i++; var l = new List<object>(); Ws(s, ref i); if (s[i] == ']') { i++; return l; }
                while (true) { l.Add(Value(s, ref i)); Ws(s, ref i); if (s[i] == ',') { i++; continue; } break; } i++; return l;
            }
            if (c == '"') return Str(s, ref i);
            if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
            if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
            if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
            // Numbers are a run of sign, digit, point and exponent characters, always returned as
            // double; a run TryParse rejects, such as "1-2", gives 0.
            int st = i; while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double.TryParse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out double num);
            return num;
        }
        static string Str(string s, ref int i)
        {
            var sb = new StringBuilder(); i++;
            while (i < s.Length && s[i] != '"')
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    i++;
                    char e = s[i];
                    if (e == 'n') sb.Append('\n'); else if (e == 't') sb.Append('\t');
                    else if (e == 'u' && i + 4 < s.Length) { sb.Append((char)System.Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                    else sb.Append(e);
                }
                else sb.Append(s[i]);
                i++;
            } i++; return sb.ToString();
        }

        public static string Write(object o, bool pretty, int indent = 0)
        {
            var sb = new StringBuilder(); W(sb, o, pretty, indent); return sb.ToString();
        }
        static void W(StringBuilder sb, object o, bool pretty, int ind)
        {
            string nl = pretty ? "\n" : "", pad = pretty ? new string(' ', ind + 2) : "", closePad = pretty ? new string(' ', ind) : "";
            if (o == null) { sb.Append("null"); return; }
            // Only backslash, quote and newline are escaped; dictionary keys below are written
            // without escaping.
            if (o is string s) { sb.Append('"').Append(s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")).Append('"'); return; }
            if (o is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (o is int n) { sb.Append(n.ToString(CultureInfo.InvariantCulture)); return; }
            // Floats and doubles keep at most three decimals and drop trailing zeros: 2.5 stays
            // 2.5, 0.12345 becomes 0.123.
            if (o is float fl) { sb.Append(fl.ToString("0.###", CultureInfo.InvariantCulture)); return; }
            if (o is double db) { sb.Append(db.ToString("0.###", CultureInfo.InvariantCulture)); return; }
            // This test must precede the IEnumerable one, and the string test both, since
            // dictionaries and strings are enumerable and would otherwise be written as arrays.
            if (o is Dictionary<string, object> d)
            {
                sb.Append('{').Append(nl); int i = 0;
                foreach (var kv in d) { sb.Append(pad).Append('"').Append(kv.Key).Append("\": "); W(sb, kv.Value, pretty, ind + 2); if (++i < d.Count) sb.Append(','); sb.Append(nl); }
                sb.Append(closePad).Append('}'); return;
            }
            if (o is System.Collections.IEnumerable en)
            {
                var arr = en.Cast<object>().ToList();
                // With no dictionary inside, the array stays on one line, e.g. [1, 2], and an
                // empty one gives []; otherwise each element gets its own padded line.
                bool inline = arr.All(x => !(x is Dictionary<string, object>));
                sb.Append('[');
                if (!inline) sb.Append(nl);
                for (int i = 0; i < arr.Count; i++)
                {
                    if (!inline) sb.Append(pad);
                    W(sb, arr[i], pretty, ind + 2);
                    if (i < arr.Count - 1) sb.Append(inline ? ", " : ",");
                    if (!inline) sb.Append(nl);
                }
                if (!inline) sb.Append(closePad);
                sb.Append(']'); return;
            }
            // Any other type, such as an enum or a long, is written as its ToString text in
            // quotes.
            sb.Append('"').Append(o.ToString()).Append('"');
        }
    }
}
