using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils.Timing;
using static Google.Hpe.Utils.Lock;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// Delivers its first change at once, then each later one after the debounce time, merged from
    /// the last delivered value to the newest, so a burst of changes arrives as one.
    /// </summary>
    internal sealed class LatestChangesSubscription<T, TValue> : AllChangesSubscription<T, TValue>
    {
        private readonly TimeSpan _debounceTime;
        /// <summary>
        /// Null means real time.
        /// </summary>
        private readonly IAsyncTimer _asyncTimer;

        internal LatestChangesSubscription(IAsyncObservable<T> observable, IValueFilter<T, TValue> valueFilter,
            CallerInfo subscriptionInfo, TimeSpan debounceTime, IAsyncTimer asyncTimer)
            : base(observable, valueFilter, subscriptionInfo)
        {
            _debounceTime = debounceTime;
            _asyncTimer = asyncTimer;
        }

        /// <summary>
        /// Keeps one pending change: a new change is merged into the one already pending.
        /// </summary>
        protected override void KeepPendingLocked(StateChange<TValue> change)
        {
            if (_pending.TryDequeue(out var pending))
                change = new StateChange<TValue>(pending.Previous, change.Current);
            _pending.Enqueue(change);
        }

        protected override Task DebounceAsync(CancellationToken cancellationToken) =>
            _debounceTime == TimeSpan.Zero ? null :
            _asyncTimer?.Delay(_debounceTime, cancellationToken) ?? Task.Delay(_debounceTime, cancellationToken);
    }
}
