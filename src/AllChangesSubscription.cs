using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// A subscription enumerated by await foreach that delivers every accepted change, in order.
    /// It starts at the first MoveNextAsync and stops on cancellation or DisposeAsync. It is busy
    /// from a pending change until its consumer asks for the next item with nothing pending.
    /// </summary>
    internal class AllChangesSubscription<T, TValue> : Subscription<T, TValue>, ISubscriptionEnumerableView<TValue>
    {
        /// <summary>
        /// Accepted changes not yet delivered; guarded by SyncRoot.
        /// </summary>
        private protected readonly Queue<StateChange<TValue>> _pending = new();
        private CancellationToken _cancellationToken;
        private CancellationTokenRegistration _cancellationRegistration;
        /// <summary>
        /// Completed when a change is kept or the token is cancelled; replaced before each wait.
        /// </summary>
        private TaskCompletionSource<bool> _wakeUp;
        private string _loggingName;
        private bool _started;
        private bool _stopped;
        private bool _hasDelivered;
        private bool _debounced;

        internal AllChangesSubscription(IAsyncObservable<T> observable, IValueFilter<T, TValue> valueFilter,
            CallerInfo subscriptionInfo) : base(observable, valueFilter, subscriptionInfo)
        {
        }

        public StateChange<TValue> Current { get; private set; }

        private string Name => _loggingName ?? SubscriptionInfo.ToString();

        internal AsyncStateChangeEnumerable<TValue> PrepareForEnumeration(CancellationToken cancellationToken)
        {
            SetCancellationToken(cancellationToken);
            return new AsyncStateChangeEnumerable<TValue>(this);
        }

        public void SetLoggingName(string subscriptionName) => _loggingName = subscriptionName;

        /// <summary>
        /// A token that can be cancelled, once set, is not replaced.
        /// </summary>
        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            if (!_cancellationToken.CanBeCanceled)
                _cancellationToken = cancellationToken;
        }

        public async ValueTask<bool> MoveNextAsync()
        {
            if (_stopped || (!_started && _cancellationToken.IsCancellationRequested))
                return false;
            if (!_started)
            {
                _started = true;
                _cancellationRegistration = _cancellationToken.Register(WakeUp);
                using (StartSubscriptionAndLockSelf(out var firstChange))
                {
                    Log.Debug($"sub[{Name}] started");
                    if (firstChange.HasValue)
                        return DeliverLocked(firstChange.Value);
                }
            }

            while (true)
            {
                Task wakeUp = null, debounce = null;
                using (Lock.On(SyncRoot, SubscriptionInfo))
                {
                    if (_cancellationToken.IsCancellationRequested)
                        break;
                    if (_pending.Count == 0)
                    {
                        SetIdle();
                        _wakeUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        wakeUp = _wakeUp.Task;
                    }
                    else if (!_hasDelivered || _debounced || (debounce = DebounceAsync(_cancellationToken)) == null)
                    {
                        return DeliverLocked(_pending.Dequeue());
                    }
                }

                if (debounce == null)
                {
                    await wakeUp.ConfigureAwait(false);
                    continue;
                }
                try
                {
                    await debounce.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the delay early; the next pass sees the cancelled token.
                }
                _debounced = true;
            }

            Log.Debug($"sub[{Name}] cancelled");
            Stop();
            return false;
        }

        public ValueTask DisposeAsync()
        {
            Stop();
            return default;
        }

        protected override void OnNewStateLocked(T newState, CallerInfo originalCallerInfo)
        {
            if (!TryCreateNextChangeLocked(newState, out var change))
                return;
            KeepPendingLocked(change);
            SetBusy();
            _wakeUp?.TrySetResult(true);
        }

        /// <summary>
        /// Keeps an accepted change until it is delivered; this class keeps every one.
        /// </summary>
        protected virtual void KeepPendingLocked(StateChange<TValue> change) => _pending.Enqueue(change);

        /// <summary>
        /// The wait before a pending change other than the first is delivered; null for none.
        /// </summary>
        protected virtual Task DebounceAsync(CancellationToken cancellationToken) => null;

        private bool DeliverLocked(StateChange<TValue> change)
        {
            Current = change;
            _hasDelivered = true;
            _debounced = false;
            return true;
        }

        private void WakeUp()
        {
            using (Lock.On(SyncRoot, SubscriptionInfo))
                _wakeUp?.TrySetResult(true);
        }

        private void Stop()
        {
            if (!_started || _stopped)
                return;
            _stopped = true;
            _cancellationRegistration.Dispose();
            using (StopSubscriptionAndLockSelf())
                Log.Debug($"sub[{Name}] stopped");
        }
    }
}
