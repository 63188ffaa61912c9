/*
 * Reads JSON with a recursive descent over the text. Parse starts at index 0, and Value skips
 * whitespace and picks a branch from the first character. Each branch moves one shared index
 * passed by ref, which gives Dictionary<string, object>, List<object>, string, double, bool or
 * null. Malformed input throws, either as a FormatException or as an index or parse error. The O,
 * L, S, D, B and SA accessors then pull typed values out of a parsed object and fall back to null
 * or a default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FairyRace
{
    /// <summary>Parse-only JSON reader (objects / arrays / strings / numbers / bools): the realm content ships
    /// as JSON, so that it stays readable for people who edit it and so anyone can extend it with their own
    /// sites, biomes or sentences — which is why the values are read up front and checked, never assumed to be
    /// the numbers, strings and lists the rest of the file wants.</summary>
    public static class RealmJson
    {
        /// <summary>
        /// Only the first value is read, and text after it is never examined. For example, "{} x"
        /// gives an empty dictionary.
        /// </summary>
        public static object Parse(string s) { int i = 0; return Value(s, ref i); }

        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("json: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>(); i++; Ws(s, ref i);
                // An empty object returns here, before the loop can try to read a key that isn't
                // there.
                if (s[i] == '}') { i++; return o; }
                while (true)
                {
                    Ws(s, ref i); var k = Str(s, ref i); Ws(s, ref i);
                    if (s[i] != ':') throw new FormatException("json: ':' expected at " + i);
                    // Keys are assigned through the indexer, so if a key repeats, the later value
                    // replaces the earlier one.
                    i++; o[k] = Value(s, ref i);
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; return o; }
                    throw new FormatException("json: ',' or '}' expected at " + i);
                }
            }
            if (c == '[')
            {
                var a = new List<object>(); i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return a; }
                while (true) { a.Add(Value(s, ref i)); Ws(s, ref i); if (s[i] == ',') { i++; continue; } if (s[i] == ']') { i++; return a; } throw new FormatException("json: ',' or ']' expected at " + i); }
            }
            if (c == '"') return Str(s, ref i);
            // The literals are matched by exact ordinal comparison, so "True" falls through to the
            // number scan and fails there.
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            // The scan collects any run of these characters, and double.Parse then checks it.
            // "1.5e3" gives 1500. A run like "1-2", or an empty run, throws. Every number, whole
            // ones included, comes back as a double.
            int b = i; while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(b, i - b), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static string Str(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("json: string expected at " + i);
            i++; var sb = new StringBuilder();
            // An escaped quote never ends the loop, because the backslash branch consumes it and
            // it is appended through the default case.
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    // Backslash, slash, quote and any other escaped character are appended as they
                    // stand.
                    default: sb.Append(e); break;
                }
            }
            i++; return sb.ToString();
        }

        /// <summary>
        /// These accessors return null when o is not an object, when the key is missing, when the
        /// value has another type, or when the value is JSON null.
        /// </summary>
        public static Dictionary<string, object> O(object o, string k) { return (o as Dictionary<string, object>)?.TryGetValue(k, out var v) == true ? v as Dictionary<string, object> : null; }
        public static List<object> L(object o, string k) { return (o as Dictionary<string, object>)?.TryGetValue(k, out var v) == true ? v as List<object> : null; }
        public static string S(object o, string k) { return (o as Dictionary<string, object>)?.TryGetValue(k, out var v) == true ? v as string : null; }
        /// <summary>
        /// A number always comes back as a double from Value, so any value that isn't a number
        /// yields def.
        /// </summary>
        public static double D(object o, string k, double def = 0) { return (o as Dictionary<string, object>)?.TryGetValue(k, out var v) == true && v is double d ? d : def; }
        /// <summary>
        /// This yields false for a missing key, a non-bool value or false.
        /// </summary>
        public static bool B(object o, string k) { return (o as Dictionary<string, object>)?.TryGetValue(k, out var v) == true && v is bool b && b; }
        /// <summary>
        /// A missing list yields null, and non-string elements become null entries in the returned
        /// array.
        /// </summary>
        public static string[] SA(object o, string k) { var l = L(o, k); return l?.Select(x => x as string).ToArray(); }
    }
}
