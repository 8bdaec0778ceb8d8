using System;
using Google.Hpe.Utils;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// Standard <see cref="IValueFilter{T,TValue}"/> implementation that selects a value from a data type <see cref="T"/>
    /// using a <see cref="Func{T, TResult}"/> "selector" and optionally checks if it has "changed" using a particular
    /// <see cref="ChangeDetector{T}"/> (or <see cref="InequalityDetector{T}.Default"/> by default). 
    /// </summary>
    /// <typeparam name="T">the Type of data whose state is subscribed to</typeparam>
    /// <typeparam name="TValue">the Type of the value that does/is detected to change</typeparam>
    public sealed class SelectedValueFilter<T, TValue> : IValueFilter<T, TValue>
    {
        private readonly Func<T, TValue> _selector;
        private readonly ChangeDetector<TValue> _changeDetector;

        public SelectedValueFilter(Func<T, TValue> selector, ChangeDetector<TValue> changeDetector = null)
        {
            _selector = Require.NotNull(selector);
            // A null detector falls back to the default inequality check.
            _changeDetector = changeDetector ?? InequalityDetector<TValue>.Default;
        }

        /// <summary>
        /// The first value skips the change detector, since there is nothing yet to compare it
        /// with.
        /// </summary>
        public TValue SelectFirst(T state) => _selector(state);

        /// <summary>
        /// value is always assigned, even when no change is detected; only the return value signals
        /// a change.
        /// </summary>
        public bool SelectNext(T state, TValue previous, out TValue value)
        {
            value = _selector(state);
            return _changeDetector(previous, value);
        }
    }
}
