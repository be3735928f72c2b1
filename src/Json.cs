/*
 * Minimal recursive-descent JSON reader. One index is passed by ref through every step, and each
 * step leaves it just past what it consumed. Value picks a reader from the first non-space
 * character. Objects become ordinal-keyed Dictionary<string, object>, arrays List<object>, numbers
 * double, literals bool or null. Malformed input throws FormatException with the index. The
 * accessors after the parser read typed values from the result and return defaults instead of
 * throwing on missing or wrong-typed keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelneRex
{
    // Just enough JSON: objects, arrays, strings, numbers, true, false and null.
    internal static class Json
    {
        /// <summary>
        /// Rejects non-space text after the first value: for "1 2", Value reads 1, Ws moves i to 2,
        /// and "trailing text at 2" is thrown.
        /// </summary>
        internal static object Parse(string s)
        {
            int i = 0;
            object v = Value(s, ref i);
            Ws(s, ref i);
            if (i < s.Length) throw new FormatException("trailing text at " + i);
            return v;
        }

        private static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("unexpected end");
            char c = s[i];
            if (c == '{') return Obj(s, ref i);
            if (c == '[') return Arr(s, ref i);
            if (c == '"') return Str(s, ref i);
            // Literals are matched by prefix alone, so "trueX" yields true here and the caller
            // then fails on "X".
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == st) throw new FormatException("bad value at " + i);
            return double.Parse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, object> Obj(string s, ref int i)
        {
            // The indexer assignment below means a duplicate key keeps its last value.
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            i++;
            Ws(s, ref i);
            // An empty object is accepted here; after a comma the loop requires a key, so
            // "{\"a\":1,}" fails with "string expected".
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true)
            {
                Ws(s, ref i);
                string key = Str(s, ref i);
                Ws(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("':' expected at " + i);
                i++;
                d[key] = Value(s, ref i);
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            if (i < s.Length && s[i] == '}') { i++; return d; }
            throw new FormatException("',' or '}' expected at " + i);
        }

        private static List<object> Arr(string s, ref int i)
        {
            var a = new List<object>();
            i++;
            Ws(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return a; }
            while (true)
            {
                a.Add(Value(s, ref i));
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                break;
            }
            if (i < s.Length && s[i] == ']') { i++; return a; }
            throw new FormatException("',' or ']' expected at " + i);
        }

        private static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("string expected at " + i);
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character ends the loop and reports an unterminated
                // string.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': if (i + 4 > s.Length) throw new FormatException("unterminated string"); sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("unterminated string");
        }

        /// <summary>
        /// Returns null for a null map, a missing key or a non-string value.
        /// </summary>
        internal static string S(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is string ? (string)v : null; }
        /// <summary>
        /// Numbers become float, true and false become 1 and 0, and anything missing, null or of
        /// another type gives 0.
        /// </summary>
        internal static float F(Dictionary<string, object> d, string k) { object v; return d == null || !d.TryGetValue(k, out v) || v == null ? 0f : v is double ? (float)(double)v : (v is bool ? ((bool)v ? 1f : 0f) : 0f); }
        internal static bool B(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }
        /// <summary>
        /// Null when the key is missing or not an array. Non-numeric elements become 0, so
        /// [1,"x",2] gives {1,0,2}.
        /// </summary>
        internal static float[] Floats(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v)) return null;
            var l = v as List<object>; if (l == null) return null;
            var a = new float[l.Count];
            for (int j = 0; j < l.Count; j++) a[j] = l[j] is double ? (float)(double)l[j] : 0f;
            return a;
        }
        /// <summary>
        /// Never returns null; non-object array elements are skipped, so the list may be shorter
        /// than the array.
        /// </summary>
        internal static List<Dictionary<string, object>> Objects(Dictionary<string, object> d, string k)
        {
            var r = new List<Dictionary<string, object>>();
            object v;
            if (d == null || !d.TryGetValue(k, out v)) return r;
            var l = v as List<object>; if (l == null) return r;
            foreach (object o in l) { var m = o as Dictionary<string, object>; if (m != null) r.Add(m); }
            return r;
        }
    }
}
