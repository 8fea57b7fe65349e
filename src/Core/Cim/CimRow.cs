/*
 * Holds one CIM instance's properties in a dictionary whose keys match regardless of case, filled
 * by copying a dictionary or through the indexer. Callers read values through typed accessors.
 * GetUInt64 throws on a missing or null value, while the Try variants return null instead. GetRow
 * yields a nested row only when the stored value is itself a CimRow.
 */
using System;
using System.Collections.Generic;

namespace PvsRamHealthCheck.Core.Cim {
    /// <summary>One CIM instance as a case-insensitive dictionary of property name → value.</summary>
    public sealed class CimRow {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public CimRow() { }

        public CimRow(IDictionary<string, object> values) {
            foreach (var kv in values) _values[kv.Key] = kv.Value;
        }

        public object this[string name] {
            // A missing name reads as null, exactly like a stored null.
            get { return _values.TryGetValue(name, out var v) ? v : null; }
            set { _values[name] = value; }
        }

        /// <summary>
        /// A name that is present but holds null counts as absent.
        /// </summary>
        public bool Has(string name) { return _values.ContainsKey(name) && _values[name] != null; }

        public string GetString(string name) { return this[name]?.ToString(); }

        public ulong GetUInt64(string name) {
            object v = this[name];
            if (v == null) throw new KeyNotFoundException("Property '" + name + "' missing or null.");
            return Convert.ToUInt64(v);
        }

        public ulong? TryGetUInt64(string name) {
            object v = this[name];
            if (v == null) return null;
            // Any conversion failure, such as non-numeric text or a negative number, becomes null
            // rather than an exception.
            try { return Convert.ToUInt64(v); } catch { return null; }
        }

        public CimRow GetRow(string name) { return this[name] as CimRow; }

        public DateTime? TryGetDateTime(string name) {
            object v = this[name];
            if (v == null) return null;
            if (v is DateTime dt) return dt;
            // Offsets are converted to local time so every result is a plain local DateTime.
            if (v is DateTimeOffset dto) return dto.LocalDateTime;
            // Any other value is parsed from its text using the current culture; text that does
            // not parse yields null.
            return DateTime.TryParse(v.ToString(), out var parsed) ? parsed : (DateTime?)null;
        }

        public IEnumerable<string> PropertyNames { get { return _values.Keys; } }
    }
}
