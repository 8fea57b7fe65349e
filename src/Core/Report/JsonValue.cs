/*
 * Parses JSON text into an immutable tree by recursive descent, using one position that every
 * reader advances by ref, and offers lenient typed accessors on the result. ReadValue chooses an
 * object, array, string, literal or number from the first non-space character and recurses for
 * members and items. Parse then checks that only whitespace follows the top value. Numbers keep
 * their raw text and are converted only when an accessor asks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PvsRamHealthCheck.Core.Report
{
    /// <summary>
    /// A parsed JSON value. Reading is forgiving: a missing name, an index into something that
    /// is not an object, or a value of the wrong type reads as null (or as no items), so a
    /// reader can fall back per field. Only text that is not JSON at all throws, as a
    /// <see cref="FormatException"/>.
    /// </summary>
    public sealed class JsonValue
    {
        public enum Kind { Null, Object, Array, String, Number, Bool }

        /// <summary>
        /// One shared instance serves both the literal null and every missing member, so IsNull is
        /// true for both.
        /// </summary>
        private static readonly JsonValue NullValue = new JsonValue(Kind.Null, null);
        private static readonly JsonValue[] NoItems = new JsonValue[0];

        /// <summary>
        /// Keeping a number's raw text lets AsULong read integers exactly that a double would
        /// round, such as 18446744073709551615.
        /// </summary>
        private readonly object _value;   // string for String and Number (raw text), bool, list
        private JsonValue(Kind type, object value) { Type = type; _value = value; }

        public Kind Type { get; }
        public bool IsNull => Type == Kind.Null;

        /// <summary>The named member of an object; a repeated name gives its last value.</summary>
        public JsonValue this[string name] =>
            Members.LastOrDefault(m => m.Key == name).Value ?? NullValue;

        /// <summary>
        /// The result is never null: anything but an array gives an empty sequence.
        /// </summary>
        public IEnumerable<JsonValue> Items =>
            Type == Kind.Array ? (List<JsonValue>)_value : (IEnumerable<JsonValue>)NoItems;

        /// <summary>
        /// Members keep source order and repeated names. The indexer scans them linearly; for a
        /// missing name, LastOrDefault yields a default pair whose Value is null, which becomes the
        /// shared null value.
        /// </summary>
        public IEnumerable<KeyValuePair<string, JsonValue>> Members =>
            Type == Kind.Object ? (List<KeyValuePair<string, JsonValue>>)_value
                                : Enumerable.Empty<KeyValuePair<string, JsonValue>>();

        /// <summary>
        /// There is no conversion between kinds: a number never reads as a string, and a string
        /// such as "5" never reads as a number.
        /// </summary>
        public string AsString() => Type == Kind.String ? (string)_value : null;
        public bool? AsBool() => Type == Kind.Bool ? (bool)_value : (bool?)null;

        /// <summary>
        /// The raw text already passed double.TryParse with the same style and culture in
        /// ReadValue, so this parse does not fail on it.
        /// </summary>
        public double? AsDouble() =>
            Type == Kind.Number ? double.Parse((string)_value, NumberStyles.Float, CultureInfo.InvariantCulture) : (double?)null;

        public int? AsInt()
        {
            double? d = AsDouble();
            // Only whole values in range pass: 3, 3.0 and 1e2 give 3, 3 and 100, while 3.5 and 3e9
            // give null.
            if (d == null || d != Math.Floor(d.Value) || d < int.MinValue || d > int.MaxValue) return null;
            return (int)d.Value;
        }

        public ulong? AsULong()
        {
            if (Type != Kind.Number) return null;
            ulong exact;
            // NumberStyles.None allows digits only, so "42" gives 42 while "-1", "1.0" and "1e3"
            // give null, even where the value is whole.
            return ulong.TryParse((string)_value, NumberStyles.None, CultureInfo.InvariantCulture, out exact) ? exact : (ulong?)null;
        }

        public DateTimeOffset? AsDate()
        {
            DateTimeOffset date;
            return AsString() != null && DateTimeOffset.TryParse(AsString(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out date) ? date : (DateTimeOffset?)null;
        }

        /// <summary>The enum member the string names (case-sensitive), else the fallback.</summary>
        public T AsEnum<T>(T fallback) where T : struct
        {
            T result;
            return AsString() != null && Enum.TryParse(AsString(), out result) ? result : fallback;
        }

        public static JsonValue Parse(string text)
        {
            // Null input fails the same way as bad text, so callers only need to catch
            // FormatException.
            if (text == null) throw new FormatException("No JSON text.");
            int pos = 0;
            var value = ReadValue(text, ref pos);
            SkipSpace(text, ref pos);
            // Only whitespace may follow the value: "1 2" fails at position 2.
            if (pos < text.Length) throw Error("Unexpected text after the JSON value", pos);
            return value;
        }

        private static JsonValue ReadValue(string t, ref int pos)
        {
            SkipSpace(t, ref pos);
            if (pos >= t.Length) throw Error("Unexpected end of the JSON text", pos);
            char c = t[pos];
            if (c == '{')
            {
                var members = new List<KeyValuePair<string, JsonValue>>();
                pos++;
                SkipSpace(t, ref pos);
                // An empty object returns early. Otherwise each member must start with a quoted
                // name, so a trailing comma, as in {"a":1,}, fails in ReadString.
                if (pos < t.Length && t[pos] == '}') { pos++; return new JsonValue(Kind.Object, members); }
                while (true)
                {
                    SkipSpace(t, ref pos);
                    string name = ReadString(t, ref pos);
                    SkipSpace(t, ref pos);
                    Expect(t, ref pos, ':');
                    members.Add(new KeyValuePair<string, JsonValue>(name, ReadValue(t, ref pos)));
                    SkipSpace(t, ref pos);
                    if (pos < t.Length && t[pos] == ',') { pos++; continue; }
                    Expect(t, ref pos, '}');
                    return new JsonValue(Kind.Object, members);
                }
            }
            if (c == '[')
            {
                var items = new List<JsonValue>();
                pos++;
                SkipSpace(t, ref pos);
                // A trailing comma in an array, as in [1,], reaches the number branch with no
                // digits and fails as an invalid value.
                if (pos < t.Length && t[pos] == ']') { pos++; return new JsonValue(Kind.Array, items); }
                while (true)
                {
                    items.Add(ReadValue(t, ref pos));
                    SkipSpace(t, ref pos);
                    if (pos < t.Length && t[pos] == ',') { pos++; continue; }
                    Expect(t, ref pos, ']');
                    return new JsonValue(Kind.Array, items);
                }
            }
            if (c == '"') return new JsonValue(Kind.String, ReadString(t, ref pos));
            // Literals are matched as exact lowercase prefixes. Text after them, as in nullx, is
            // caught by the caller's next expectation.
            if (ReadWord(t, ref pos, "true")) return new JsonValue(Kind.Bool, true);
            if (ReadWord(t, ref pos, "false")) return new JsonValue(Kind.Bool, false);
            if (ReadWord(t, ref pos, "null")) return NullValue;

            int start = pos;
            // The scan takes an optional minus, then any run of digits, dots, exponent letters and
            // signs. The last character must be a digit and TryParse must accept the text, so 1.
            // and 1e are refused while -0.5 and 2E+3 pass.
            if (pos < t.Length && t[pos] == '-') pos++;
            while (pos < t.Length && (char.IsDigit(t[pos]) || t[pos] == '.' || t[pos] == 'e' || t[pos] == 'E' || t[pos] == '+' || t[pos] == '-'))
                pos++;
            string number = t.Substring(start, pos - start);
            double ignored;
            if (number.Length == 0 || !char.IsDigit(number[number.Length - 1])
                || !double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out ignored))
                throw Error("Invalid value", start);
            return new JsonValue(Kind.Number, number);
        }

        private static string ReadString(string t, ref int pos)
        {
            Expect(t, ref pos, '"');
            var sb = new StringBuilder();
            while (true)
            {
                if (pos >= t.Length) throw Error("Unterminated string", pos);
                // Characters other than a quote or backslash are copied as they are, including raw
                // control characters.
                char c = t[pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= t.Length) throw Error("Unterminated string", pos);
                char e = t[pos++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        // Each escape gives one UTF-16 unit, so a character outside the basic
                        // plane arrives as two escapes that together form its surrogate pair.
                        if (pos + 4 > t.Length || !int.TryParse(t.Substring(pos, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out code))
                            throw Error("Invalid \\u escape", pos);
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    // The error points at the escape letter, one before pos.
                    default: throw Error("Invalid escape", pos - 1);
                }
            }
        }

        private static bool ReadWord(string t, ref int pos, string word)
        {
            if (string.CompareOrdinal(t, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        private static void Expect(string t, ref int pos, char c)
        {
            if (pos >= t.Length || t[pos] != c) throw Error("Expected '" + c + "'", pos);
            pos++;
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped.
        /// </summary>
        private static void SkipSpace(string t, ref int pos)
        {
            while (pos < t.Length && (t[pos] == ' ' || t[pos] == '\t' || t[pos] == '\n' || t[pos] == '\r')) pos++;
        }

        private static FormatException Error(string what, int pos) =>
            new FormatException(what + " at position " + pos + ".");
    }
}
