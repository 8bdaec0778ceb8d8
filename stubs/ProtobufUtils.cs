// Stand-in for the product's protobuf utilities (Google.Play.Games.ProtobufUtils): a typed view that
// reads and writes the entries of an underlying MapField.
using Google.Protobuf.Collections;

namespace Google.Play.Games.ProtobufUtils
{
    public sealed class TypedMapField<TKey, TValue>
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
