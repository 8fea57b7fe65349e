using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PvsRamHealthCheck.Core.Report
{
    /// <summary>
    /// Builds a JSON document in memory, in the order the calls arrive. Strings are escaped,
    /// numbers are written in the invariant culture, null nullable values are written as null
    /// and dates as ISO 8601 with their offset.
    /// </summary>
    public sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        // One entry per open object or array: true until its first element is written.
        private readonly Stack<bool> _first = new Stack<bool>();
        private bool _afterName;

        public JsonWriter BeginObject() { Open(); _sb.Append('{'); _first.Push(true); return this; }
        public JsonWriter EndObject() { _first.Pop(); _sb.Append('}'); return this; }
        public JsonWriter BeginArray() { Open(); _sb.Append('['); _first.Push(true); return this; }
        public JsonWriter EndArray() { _first.Pop(); _sb.Append(']'); return this; }

        public JsonWriter Name(string name)
        {
            Open();
            WriteString(name);
            _sb.Append(':');
            _afterName = true;
            return this;
        }

        public JsonWriter Null() { Open(); _sb.Append("null"); return this; }

        public JsonWriter Value(string value)
        {
            if (value == null) return Null();
            Open();
            WriteString(value);
            return this;
        }

        public JsonWriter Value(bool value) => Raw(value ? "true" : "false");
        public JsonWriter Value(int value) => Raw(value.ToString(CultureInfo.InvariantCulture));
        public JsonWriter Value(int? value) => value.HasValue ? Value(value.Value) : Null();
        public JsonWriter Value(ulong value) => Raw(value.ToString(CultureInfo.InvariantCulture));
        public JsonWriter Value(ulong? value) => value.HasValue ? Value(value.Value) : Null();

        // JSON has no NaN or infinity; such a figure is written as not known.
        public JsonWriter Value(double value) =>
            double.IsNaN(value) || double.IsInfinity(value) ? Null() : Raw(value.ToString("R", CultureInfo.InvariantCulture));
        public JsonWriter Value(double? value) => value.HasValue ? Value(value.Value) : Null();

        public JsonWriter Value(DateTimeOffset value) => Value(value.ToString("o", CultureInfo.InvariantCulture));
        public JsonWriter Value(DateTimeOffset? value) => value.HasValue ? Value(value.Value) : Null();

        public override string ToString() => _sb.ToString();

        private JsonWriter Raw(string text)
        {
            Open();
            _sb.Append(text);
            return this;
        }

        // Writes the comma before an element unless it follows a name or opens its container.
        private void Open()
        {
            if (_afterName) { _afterName = false; return; }
            if (_first.Count == 0) return;
            if (!_first.Pop()) _sb.Append(',');
            _first.Push(false);
        }

        private void WriteString(string s)
        {
            _sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < ' ') _sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }
    }
}
