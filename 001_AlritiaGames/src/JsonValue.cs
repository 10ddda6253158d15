/*
 * Holds a mutable JSON tree in one class, where the Kind decides which fields are in use. The tree
 * is built through NewObject, NewArray, Set and Add, written back as compact text, and read by a
 * small recursive parser. Objects keep a dictionary for lookups plus a key list, so fields are
 * written in the order they were first set. Parsing moves one shared index forward through
 * ReadValue, ReadString and Word, and throws FormatException with the position on bad input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Alritia.Games
{
    /// <summary>
    /// A JSON tree. Lookups never throw: a missing key, or a lookup on the wrong kind, reads as
    /// <see cref="Null"/>, and the As… readers return their fallback, so
    /// <c>t["alritia"]["balance"].AsNumber(0)</c> is always safe.
    /// </summary>
    public sealed class JsonValue : IEnumerable<JsonValue>
    {
        public enum Kind { Null, Object, Array, String, Number, Bool }

        /// <summary>The shared null; Set and Add on it change nothing.</summary>
        public static readonly JsonValue Null = new JsonValue(Kind.Null);

        /// <summary>
        /// Only objects get _fields and _order, and only arrays get _items; for every other kind
        /// they stay null, which is why each member checks Type first.
        /// </summary>
        readonly Dictionary<string, JsonValue> _fields;
        readonly List<string> _order;            // an object's keys, in the order they were set
        readonly List<JsonValue> _items;
        readonly string _string;
        readonly double _number;
        readonly bool _bool;

        public Kind Type { get; }

        JsonValue(Kind kind)
        {
            Type = kind;
            if (kind == Kind.Object) { _fields = new Dictionary<string, JsonValue>(); _order = new List<string>(); }
            if (kind == Kind.Array) _items = new List<JsonValue>();
        }

        /// <summary>
        /// A null string makes a Null-kind value, not a String, so AsString on it returns the
        /// fallback.
        /// </summary>
        public JsonValue(string value) : this(value == null ? Kind.Null : Kind.String) { _string = value; }
        public JsonValue(double value) : this(Kind.Number) { _number = value; }
        public JsonValue(bool value) : this(Kind.Bool) { _bool = value; }

        public static JsonValue NewObject() => new JsonValue(Kind.Object);
        public static JsonValue NewArray() => new JsonValue(Kind.Array);

        public bool IsNull => Type == Kind.Null;

        /// <summary>An object's field, or Null when missing or when this isn't an object.</summary>
        public JsonValue this[string key] =>
            Type == Kind.Object && key != null && _fields.TryGetValue(key, out var v) ? v : Null;

        /// <summary>Fields of an object, items of an array; 0 for anything else.</summary>
        public int Count => Type == Kind.Object ? _order.Count : Type == Kind.Array ? _items.Count : 0;

        /// <summary>
        /// Keys hands out a copy, so a caller may Set or Remove while looping over it.
        /// </summary>
        public IEnumerable<string> Keys => Type == Kind.Object ? _order.ToArray() : Array.Empty<string>();

        public bool Has(string key) => Type == Kind.Object && key != null && _fields.ContainsKey(key);

        public JsonValue Set(string key, JsonValue value)
        {
            if (Type != Kind.Object) return this;
            // Setting an existing key keeps its first position. Set "a", then "b", then "a" again
            // still writes {"a":…,"b":…}.
            if (!_fields.ContainsKey(key)) _order.Add(key);
            // A null value is stored as Null, so Write never meets a null child.
            _fields[key] = value ?? Null;
            return this;
        }
        public JsonValue Set(string key, string value) => Set(key, value == null ? Null : new JsonValue(value));
        public JsonValue Set(string key, double value) => Set(key, new JsonValue(value));
        public JsonValue Set(string key, bool value) => Set(key, new JsonValue(value));

        public JsonValue Remove(string key)
        {
            // The key leaves the order list only if the dictionary actually held it.
            if (Type == Kind.Object && _fields.Remove(key)) _order.Remove(key);
            return this;
        }

        public JsonValue Add(JsonValue item)
        {
            if (Type == Kind.Array) _items.Add(item ?? Null);
            return this;
        }

        public string AsString(string fallback = null) => Type == Kind.String ? _string : fallback;
        public double AsNumber(double fallback = 0) => Type == Kind.Number ? _number : fallback;
        public bool AsBool(bool fallback = false) => Type == Kind.Bool ? _bool : fallback;
        /// <summary>
        /// The cast truncates toward zero: 2.9 reads as 2, and -2.9 as -2.
        /// </summary>
        public int AsInt(int fallback = 0) => Type == Kind.Number ? (int)_number : fallback;

        /// <summary>An array's items; nothing for any other kind.</summary>
        public IEnumerator<JsonValue> GetEnumerator() =>
            (Type == Kind.Array ? _items : (IEnumerable<JsonValue>)Array.Empty<JsonValue>()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Compact JSON, numbers in the invariant culture.</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        void Write(StringBuilder sb)
        {
            switch (Type)
            {
                case Kind.Null: sb.Append("null"); return;
                case Kind.Bool: sb.Append(_bool ? "true" : "false"); return;
                // JSON has no NaN or infinity; they are written as null.
                case Kind.Number: sb.Append(double.IsNaN(_number) || double.IsInfinity(_number) ? "null" : _number.ToString("R", CultureInfo.InvariantCulture)); return;
                // Quote escapes the string for output.
                case Kind.String: Quote(sb, _string); return;
                case Kind.Array:
                    sb.Append('[');
                    // Children write themselves recursively into the same builder, with commas
                    // only between items, so [] and [1,2] come out without padding.
                    for (var i = 0; i < _items.Count; i++) { if (i > 0) sb.Append(','); _items[i].Write(sb); }
                    sb.Append(']');
                    return;
                default:
                    sb.Append('{');
                    for (var i = 0; i < _order.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Quote(sb, _order[i]);
                        sb.Append(':');
                        // Fields are written in _order, not dictionary order, so output keeps
                        // insertion order.
                        _fields[_order[i]].Write(sb);
                    }
                    sb.Append('}');
                    return;
            }
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ==================== reading ====================

        /// <summary>Reads JSON text; throws FormatException when it isn't JSON.</summary>
        public static JsonValue Parse(string text)
        {
            // Null text is reported as a FormatException, so TryParse turns it into false like any
            // other bad input.
            if (text == null) throw new FormatException("No JSON text.");
            var at = 0;
            var value = ReadValue(text, ref at);
            SkipSpace(text, ref at);
            // After the value, only whitespace may follow. For "1 2", the parse stops after 1 and
            // fails at index 2.
            if (at != text.Length) throw new FormatException("Unexpected text after the JSON value at " + at + ".");
            return value;
        }

        /// <summary>False, with value null, when the text isn't JSON.</summary>
        public static bool TryParse(string text, out JsonValue value)
        {
            try { value = Parse(text); return true; }
            catch (FormatException) { value = null; return false; }
        }

        static void SkipSpace(string s, ref int at)
        {
            while (at < s.Length && char.IsWhiteSpace(s[at])) at++;
        }

        static FormatException Bad(int at) => new FormatException("Invalid JSON at " + at + ".");

        static JsonValue ReadValue(string s, ref int at)
        {
            SkipSpace(s, ref at);
            if (at >= s.Length) throw Bad(at);
            switch (s[at])
            {
                case '{':
                {
                    var obj = NewObject();
                    at++;
                    SkipSpace(s, ref at);
                    // An empty object returns at once. A trailing comma, as in {"a":1,}, fails
                    // because the loop then expects a quoted key.
                    if (at < s.Length && s[at] == '}') { at++; return obj; }
                    while (true)
                    {
                        SkipSpace(s, ref at);
                        if (at >= s.Length || s[at] != '"') throw Bad(at);
                        var key = ReadString(s, ref at);
                        SkipSpace(s, ref at);
                        if (at >= s.Length || s[at] != ':') throw Bad(at);
                        at++;
                        // A repeated key overwrites the earlier value, which keeps its first
                        // position because of Set.
                        obj.Set(key, ReadValue(s, ref at));
                        SkipSpace(s, ref at);
                        if (at < s.Length && s[at] == ',') { at++; continue; }
                        if (at < s.Length && s[at] == '}') { at++; return obj; }
                        throw Bad(at);
                    }
                }
                case '[':
                {
                    var arr = NewArray();
                    at++;
                    SkipSpace(s, ref at);
                    if (at < s.Length && s[at] == ']') { at++; return arr; }
                    while (true)
                    {
                        arr.Add(ReadValue(s, ref at));
                        SkipSpace(s, ref at);
                        if (at < s.Length && s[at] == ',') { at++; continue; }
                        if (at < s.Length && s[at] == ']') { at++; return arr; }
                        throw Bad(at);
                    }
                }
                case '"': return new JsonValue(ReadString(s, ref at));
            }
            // Word compares only the next few characters, so "trueX" matches true here; the
            // leftover X then fails in the caller or in Parse.
            if (Word(s, ref at, "true")) return new JsonValue(true);
            if (Word(s, ref at, "false")) return new JsonValue(false);
            if (Word(s, ref at, "null")) return Null;

            var start = at;
            while (at < s.Length && "+-0123456789.eE".IndexOf(s[at]) >= 0) at++;
            // Any character outside the set ends the number, and double.TryParse has the last
            // word. A run such as "1.2.3", or no digits at all, throws at the number's start.
            if (at == start || !double.TryParse(s.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                throw Bad(start);
            return new JsonValue(n);
        }

        static bool Word(string s, ref int at, string word)
        {
            if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        static string ReadString(string s, ref int at)
        {
            // Callers call this only with at on the opening quote, so the quote is skipped without
            // a check.
            at++;                                  // the opening quote
            var sb = new StringBuilder();
            while (at < s.Length)
            {
                var c = s[at++];
                // The index ends just past the closing quote, ready for the caller's next
                // SkipSpace.
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (at >= s.Length) break;
                var e = s[at++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        // Exactly four hex digits are read as one UTF-16 unit. A surrogate pair
                        // arrives as two escapes, each appended separately.
                        if (at + 4 > s.Length || !int.TryParse(s.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                            throw Bad(at);
                        sb.Append((char)code);
                        at += 4;
                        break;
                    default: sb.Append(e); break;      // \" \\ \/
                }
            }
            // Reaching the end without a closing quote, or with a backslash as the last character,
            // ends up here.
            throw Bad(at);
        }
    }
}
