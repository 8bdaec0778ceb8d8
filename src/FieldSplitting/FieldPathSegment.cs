/*
 * One step of a field path, either a member access or an indexer argument. Value equality and
 * hashing let whole paths be compared with SequenceEqual when checking splits for clashes.
 */
using System.Reflection;
using Google.Hpe.Utils;

namespace Google.Play.Games.Observables.FieldSplitting
{
    internal readonly struct FieldPathSegment : System.IEquatable<FieldPathSegment>
    {
        enum SegmentType
        {
            Member,
            Indexer,
        }

        private readonly SegmentType _type;
        /// <summary>
        /// Holds a MemberInfo for Member segments and the indexer argument for Indexer segments;
        /// both factories reject null.
        /// </summary>
        private readonly object _data;

        private FieldPathSegment(SegmentType type, object data)
        {
            _type = type;
            _data = data;
        }

        public static FieldPathSegment Member(MemberInfo memberInfo)
        {
            return new FieldPathSegment(SegmentType.Member, Require.NotNull(memberInfo));
        }

        public static FieldPathSegment Indexer(object argument)
        {
            return new FieldPathSegment(SegmentType.Indexer, Require.NotNull(argument));
        }

        /// <summary>
        /// Produces the same text as C# access syntax. A member Name becomes .Name, the string key
        /// x becomes ["x"], and the integer 3 becomes [3].
        /// </summary>
        public override string ToString()
        {
            switch (_type)
            {
                case SegmentType.Member:
                    return "." + ((MemberInfo)_data).Name;
                case SegmentType.Indexer:
                    switch (_data)
                    {
                        case string stringIndexer:
                            return $"[\"{stringIndexer}\"]";
                        default:
                            return $"[{_data}]";
                    }
                default:
                    throw new System.InvalidOperationException();
            }
        }

        public override bool Equals(object obj)
        {
            return obj is FieldPathSegment other && Equals(other);
        }

        public bool Equals(FieldPathSegment other)
        {
            // Uses object.Equals on the data, so a boxed int 3 and a boxed long 3 count as
            // different segments.
            return _type == other._type && object.Equals(_data, other._data);
        }

        public override int GetHashCode()
        {
            // The hash is built from the same two values that Equals compares.
            return (_type, _data).GetHashCode();
        }

        public static bool operator ==(FieldPathSegment left, FieldPathSegment right) => left.Equals(right);

        public static bool operator !=(FieldPathSegment left, FieldPathSegment right) => !left.Equals(right);
    }
}
