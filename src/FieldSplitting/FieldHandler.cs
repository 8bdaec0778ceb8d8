/*
 * Pairs a field's path with the getter, presence test, setter and remover delegates that
 * FieldExpressionVisitor builds from a lambda expression. FieldSplitManager uses these delegates
 * to read, move and restore a nested field, and uses Path to detect clashing splits.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Google.Hpe.Utils;

namespace Google.Play.Games.Observables.FieldSplitting
{
    /// <summary>
    /// Handles getting, setting, and validating the field via its access path.
    /// </summary>
    internal sealed class FieldHandler<TState, TField> : IFieldHandler
    {
        private readonly System.Func<TState, TField> _getter;
        private readonly System.Predicate<TState> _hasser;
        private readonly System.Action<TState, TField> _setter;
        private readonly System.Action<TState> _remover;

        private FieldHandler(
            System.Collections.Generic.IReadOnlyList<FieldPathSegment> path,
            System.Func<TState, TField> getter,
            System.Predicate<TState> hasser,
            System.Action<TState, TField> setter,
            System.Action<TState> remover)
        {
            Path = Require.NotNull(path);
            _getter = Require.NotNull(getter);
            _hasser = Require.NotNull(hasser);
            _setter = Require.NotNull(setter);
            _remover = Require.NotNull(remover);
        }

        public static FieldHandler<TState, TField> Create(
            Expression<System.Func<TState, TField>> field)
        {
            FieldExpressionVisitor<TState, TField> visitor = new FieldExpressionVisitor<TState, TField>(field);
            // One walk of the expression yields the path and all four delegates.
            visitor.Visit();
            return new FieldHandler<TState, TField>(visitor.Path, visitor.Getter, visitor.Hasser,
                visitor.Setter, visitor.Remover);
        }

        /// <summary>
        /// The path to the field, of which the "current state" <typeparamref name="TState"/> is the root.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<FieldPathSegment> Path { get; }

        public override string ToString()
        {
            // Starts with the state type's name and appends each segment's text. For a type Root
            // and the path member a, then key "k", the result is Root.a["k"].
            return Path.Aggregate(new StringBuilder(typeof(TState).Name),
                (sb, pathSegment) => sb.Append(pathSegment)).ToString();
        }

        public TField GetField(TState state)
        {
            return _getter(state);
        }

        /// <summary>
        /// A NullReferenceException or KeyNotFoundException while evaluating the presence test is
        /// reported as ContainerMissing. Any other exception propagates to the caller.
        /// </summary>
        public FieldPresence GetFieldPresence(TState state)
        {
            try
            {
                return _hasser(state) ? FieldPresence.Present : FieldPresence.Absent;
            }
            catch (System.Exception e) when (e is System.NullReferenceException
                || e is System.Collections.Generic.KeyNotFoundException)
            {
                return FieldPresence.ContainerMissing;
            }
        }

        public void SetField(TState state, TField field)
        {
            _setter(state, field);
        }

        public void RemoveField(TState state)
        {
            _remover(state);
        }
    }
}
