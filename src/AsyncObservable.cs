using System.Collections.Generic;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using static Google.Hpe.Utils.Lock;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// Base of every observable: holds the state, publishes it to its subscriptions under SyncRoot,
    /// and is activated by its first subscription and deactivated when its last one leaves.
    /// </summary>
    public abstract class AsyncObservable<T> : IAsyncObservableTestInterface<T>
    {
        private protected static readonly Logger Log = Logger.ForTag($"Obs<{Namer.Name<T>()}>");

        private readonly List<ISubscriptionObservableView<T>> _subscriptions = new();
        private AsyncObservableTestHelper _testHelper;
        private T _state;
        private bool _isPublishing;

        /// <param name="startPublishing">
        /// when false, subscriptions get nothing until publishing starts
        /// </param>
        protected AsyncObservable(T initialState, object syncRoot = null, bool startPublishing = true)
        {
            _state = initialState;
            SyncRoot = syncRoot ?? new object();
            _isPublishing = startPublishing;
        }

        public object SyncRoot { get; }

        public IAsyncObservableTestInterface<T> ForTests => this;

        /// <summary>
        /// False, with state set to default, while this observable does not publish.
        /// </summary>
        public bool TryGetCurrentState(out T state)
        {
            using var @lock = Lock.On(SyncRoot);
            state = _isPublishing ? _state : default;
            return _isPublishing;
        }

        /// <summary>
        /// The state, whether or not it is published yet.
        /// </summary>
        protected internal T InternalGetCurrentState()
        {
            using var @lock = Lock.On(SyncRoot);
            return _state;
        }

        /// <summary>
        /// Starts publishing once; the subscriptions already waiting get the current state.
        /// </summary>
        protected internal void InternalStartPublishing(CallerInfo originalCallerInfo)
        {
            using var @lock = Lock.On(SyncRoot, originalCallerInfo);
            if (!_isPublishing)
                CommitLocked(_state, originalCallerInfo, startPublishing: true);
        }

        protected internal IStateObservable<T> InternalAsStateObservable() => new StateObservableFacade<T>(this);

        /// <summary>
        /// Stores the state and, while publishing, hands it to every subscription. Callers hold
        /// SyncRoot.
        /// </summary>
        protected internal void CommitLocked(T newState, CallerInfo originalCallerInfo, bool startPublishing)
        {
            _state = newState;
            _isPublishing |= startPublishing;
            if (!_isPublishing) return;
            foreach (var subscription in _subscriptions)
                subscription.OnNewState(newState, originalCallerInfo);
        }

        /// <summary>
        /// Runs under SyncRoot when the first subscription arrives, before it reads the current
        /// state, so a state published here reaches it once, as its first item.
        /// </summary>
        protected virtual void OnActiveLocked()
        {
        }

        /// <summary>
        /// Runs under SyncRoot when the last subscription has left.
        /// </summary>
        protected virtual void OnInactiveLocked()
        {
        }

        /// <summary>
        /// Runs when a subscription is about to join, before SyncRoot is taken.
        /// </summary>
        private protected virtual void OnSubscribing()
        {
        }

        /// <summary>
        /// Runs when a subscription is about to leave, before SyncRoot is taken.
        /// </summary>
        private protected virtual void OnUnsubscribing()
        {
        }

        Task<bool> IAsyncObservableTestInterface<T>.WaitUntilIdleAsync() => _testHelper.WaitUntilIdleAsync(Log);

        Lock IAsyncObservable<T>.AddSubscriptionAndLockSelf(ISubscriptionObservableView<T> subscription)
        {
            OnSubscribing();
            var @lock = Lock.On(SyncRoot, subscription.SubscriptionInfo);
            if (_subscriptions.Count == 0)
                OnActiveLocked();
            _subscriptions.Add(subscription);
            return @lock;
        }

        Lock IAsyncObservable<T>.RemoveSubscriptionAndLockSelf(ISubscriptionObservableView<T> subscription)
        {
            OnUnsubscribing();
            var @lock = Lock.On(SyncRoot, subscription.SubscriptionInfo);
            if (_subscriptions.Remove(subscription) && _subscriptions.Count == 0)
                OnInactiveLocked();
            return @lock;
        }

        void IAsyncObservable<T>.IncrementBusySubscriptionCount() => _testHelper.IncrementBusySubscriptionCount();

        void IAsyncObservable<T>.DecrementBusySubscriptionCount() => _testHelper.DecrementBusySubscriptionCount(Log);
    }
}
