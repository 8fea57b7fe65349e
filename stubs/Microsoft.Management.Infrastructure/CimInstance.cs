// Stand-in for the Windows CIM client (Microsoft.Management.Infrastructure): an instance as a set of
// named properties, as the program reads it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure.Generic;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimInstance : IDisposable
    {
        public CimInstance(IEnumerable<KeyValuePair<string, object>> properties)
        {
            CimInstanceProperties = new CimKeyedCollection<CimProperty>(properties.Select(p => new CimProperty(p.Key, p.Value)));
        }

        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; }

        public void Dispose() { }
    }

    public class CimProperty
    {
        internal CimProperty(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }
}

namespace Microsoft.Management.Infrastructure.Generic
{
    /// <summary>The properties of an instance, found by name ignoring case.</summary>
    public sealed class CimKeyedCollection<T> : IEnumerable<T> where T : CimProperty
    {
        private readonly List<T> _items;
        internal CimKeyedCollection(IEnumerable<T> items) { _items = items.ToList(); }

        public T this[string name] => _items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
