/*
 * Reads and writes JSON as plain collections using a small recursive-descent parser. Parse walks
 * the string with one shared index that each helper advances by ref. It dispatches on the first
 * non-space character and rejects any text after the top-level value. Write recurses through
 * dictionaries, lists and scalars and emits no whitespace. Read errors surface as FormatException
 * carrying the index where reading stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PlannerV
{
    // 서버와 주고받는 JSON — 객체는 Dictionary, 배열은 List<object>, 정수는 long, 나머지 수는 double.
    internal static class Json
    {
        public static object Parse(string s)
        {
            int i = 0;
            object v = Value(s, ref i);
            Space(s, ref i);
            // Only whitespace may follow the top-level value; "1 2" reads 1, skips the space and
            // throws at index 2.
            if (i != s.Length) throw Bad(i);
            return v;
        }

        public static string Write(object v)
        {
            var sb = new StringBuilder();
            Write(sb, v);
            return sb.ToString();
        }

        /// <summary>
        /// Type checks run in order. Only string-keyed dictionaries become objects, any other IList
        /// such as an array becomes a JSON array, and types outside these checks, such as float or
        /// decimal, throw ArgumentException.
        /// </summary>
        private static void Write(StringBuilder sb, object v)
        {
            // int and long both print as integers through Convert.ToInt64. Doubles use the
            // round-trip "R" format in the invariant culture, so the decimal point is '.' and
            // Parse reads back the same value.
            if (v == null) sb.Append("null");
            else if (v is string) Str(sb, (string)v);
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is long || v is int) sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture));
            else if (v is double) sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is IDictionary<string, object>)
            {
                sb.Append('{');
                bool first = true;
                foreach (var p in (IDictionary<string, object>)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Str(sb, p.Key); sb.Append(':'); Write(sb, p.Value);
                }
                sb.Append('}');
            }
            else if (v is IList)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in (IList)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, o);
                }
                sb.Append(']');
            }
            else throw new ArgumentException("JSON: " + v.GetType().Name);
        }

        private static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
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
            }
            sb.Append('"');
        }

        private static FormatException Bad(int i) { return new FormatException("JSON: " + i); }

        /// <summary>
        /// Skips the four JSON whitespace characters and nothing else.
        /// </summary>
        private static void Space(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        /// <summary>
        /// Object keys compare ordinally, and a repeated key keeps its last value because
        /// assignment overwrites. Empty {} and [] are handled before the loops. The loops demand a
        /// value after every comma, so a trailing comma such as [1,] throws.
        /// </summary>
        private static object Value(string s, ref int i)
        {
            Space(s, ref i);
            if (i >= s.Length) throw Bad(i);
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(StringComparer.Ordinal);
                i++; Space(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Space(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(i);
                    string k = Text(s, ref i);
                    Space(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(i);
                    i++;
                    d[k] = Value(s, ref i);
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw Bad(i);
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Space(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw Bad(i);
                }
            }
            // Anything that is not a string, literal or container goes to Number, which throws if
            // no number can be read there.
            if (c == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return Number(s, ref i);
        }

        /// <summary>
        /// Compares w.Length characters at i and advances only on a match. A literal followed by
        /// more letters, such as truex, leaves them for the caller, which then throws.
        /// </summary>
        private static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        private static string Text(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c < ' ') throw Bad(i);
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int u;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out u)) throw Bad(i);
                        sb.Append((char)u); i += 4; break;
                    default: throw Bad(i);
                }
            }
            // Reached when the input ends before the closing quote, or right after a trailing
            // backslash.
            throw Bad(i);
        }

        /// <summary>
        /// Collects a loose run of digits, dots, exponent letters and signs, then leaves the
        /// parsing to the framework. Digits with an optional leading minus become long; anything
        /// else, or a long overflow, falls back to double. "42" gives 42L, "4.2e1" gives 42.0, and
        /// "9223372036854775808" overflows long and becomes a double.
        /// </summary>
        private static object Number(string s, ref int i)
        {
            int start = i;
            bool whole = true;
            if (i < s.Length && s[i] == '-') i++;
            while (i < s.Length && ((s[i] >= '0' && s[i] <= '9') || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-'))
            {
                if (s[i] < '0' || s[i] > '9') whole = false;
                i++;
            }
            string n = s.Substring(start, i - start);
            long l;
            if (whole && long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            // Empty text means no number started here, for example at a stray letter, and the
            // error reports that start index.
            if (n != "" && double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw Bad(start);
        }
    }
}
