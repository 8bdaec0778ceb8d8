// Stand-in for the product's protobuf utilities (Google.Play.Games.ProtobufUtils): the interface
// map type and a typed view implementing it that reads and writes the entries of an underlying MapField.
using Google.Protobuf.Collections;

namespace Google.Play.Games.ProtobufUtils
{
    public interface InterfaceMapField<TKey, TValue>
    {
        TValue this[TKey key] { get; set; }

        bool ContainsKey(TKey key);

        bool Remove(TKey key);
    }

    public sealed class TypedMapField<TKey, TValue> : InterfaceMapField<TKey, TValue>
    {
        private readonly MapField<TKey, TValue> _map;

        public TypedMapField(MapField<TKey, TValue> map) => _map = map;

        public TValue this[TKey key]
        {
            get => _map[key];
            set => _map[key] = value;
        }

        public bool ContainsKey(TKey key) => _map.ContainsKey(key);

        public bool Remove(TKey key) => _map.Remove(key);
    }
}
