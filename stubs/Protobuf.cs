// Stand-in for the Protocol Buffers runtime (Google.Protobuf): only what the Observables library, its
// tests and its example use to hold, build and clone their states.
using System.Collections;
using System.Collections.Generic;

namespace Google.Protobuf
{
    public interface IDeepCloneable<T>
    {
        T Clone();
    }
}

namespace Google.Protobuf.Collections
{
    /// <summary>A map field of a message; cloning it clones its message values.</summary>
    public sealed class MapField<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly Dictionary<TKey, TValue> _entries = new();

        /// <summary>Getting a missing key throws KeyNotFoundException.</summary>
        public TValue this[TKey key]
        {
            get => _entries[key];
            set => _entries[key] = value;
        }

        public void Add(TKey key, TValue value) => _entries.Add(key, value);

        public bool ContainsKey(TKey key) => _entries.ContainsKey(key);

        public bool Remove(TKey key) => _entries.Remove(key);

        public MapField<TKey, TValue> Clone()
        {
            var clone = new MapField<TKey, TValue>();
            foreach (var (key, value) in _entries)
                clone.Add(key, value is IDeepCloneable<TValue> message ? message.Clone() : value);
            return clone;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
