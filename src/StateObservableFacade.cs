using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
namespace Google.Play.Games.Observables
{
    /// <summary>
    /// In the Google Play Games SDK, holders of observables are forbidden from calling the public
    /// methods of the observable, even if those methods are also included in the interfaces. Instances
    /// of this class are passed to observer code. All calls to methods of instances of this class are
    /// passed through to the implementation object and should not suffer a performance penalty.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class StateObservableFacade<T> : IStateObservable<T>, IAsyncObservable<T>
    {
        /// <summary>
        /// All members forward to this one instance, so observer code and the owner see the same
        /// state, lock and subscriptions.
        /// </summary>
        private readonly AsyncObservable<T> _realImpl;

        public StateObservableFacade(AsyncObservable<T> realImpl) { _realImpl = realImpl; }

        public object SyncRoot => _realImpl.SyncRoot;
        /// <summary>
        /// This goes to InternalGetCurrentState rather than a public getter, in line with the rule
        /// above.
        /// </summary>
        public T GetCurrentState() => _realImpl.InternalGetCurrentState();
        public bool TryGetCurrentState(out T state) => _realImpl.TryGetCurrentState(out state);
        public IAsyncObservableTestInterface<T> ForTests => _realImpl.ForTests;

        /// <summary>
        /// Calls go through the interface type, so AsyncObservable's own interface implementations
        /// handle subscription and busy counting.
        /// </summary>
        private IAsyncObservable<T> InternalInterface => _realImpl;
        Lock IAsyncObservable<T>.AddSubscriptionAndLockSelf(ISubscriptionObservableView<T> subscription)
            => InternalInterface.AddSubscriptionAndLockSelf(subscription);
        Lock IAsyncObservable<T>.RemoveSubscriptionAndLockSelf(ISubscriptionObservableView<T> subscription)
            => InternalInterface.RemoveSubscriptionAndLockSelf(subscription);
        void IAsyncObservable<T>.IncrementBusySubscriptionCount() => InternalInterface.IncrementBusySubscriptionCount();
        void IAsyncObservable<T>.DecrementBusySubscriptionCount() => InternalInterface.DecrementBusySubscriptionCount();
    }
}
