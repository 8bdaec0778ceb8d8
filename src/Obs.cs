using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;
using Google.Protobuf;

namespace Google.Play.Games.Observables
{
    /// <summary>Filters state from <c>T</c> so its <c>TValue</c> result can be consumed by <c>Obs</c>s.</summary>
    public interface IValueFilter<T, TValue>
    {
        /// <summary>
        /// Extracts the <c>TValue</c> from the given state.
        /// </summary>
        TValue SelectFirst(T state);

        /// <summary>
        /// Extracts the <c>TValue</c> from the state and if it's changed, encapsulates it in the given value
        /// and returns <c>true</c>, otherwise sets it to <c>default</c> and returns <c>false</c>.
        /// </summary>
        bool SelectNext(T state, TValue previous, out TValue value);
    }

    /// <summary>Detects when to emit a change.</summary>
    public delegate bool ChangeDetector<in TValue>(TValue previous, TValue current);

    /// <summary>
    /// Called when a split field has been returned from an observable so that control can be relinquished.
    /// </summary>
    public delegate void SplitObservableReturnCallback(object splitContext, object returnContext);

    /// <summary>
    /// An asynchronous observable.
    /// </summary>
    public interface IAsyncObservable<T>
    {
        /// <summary>
        /// The object to lock on.
        /// </summary>
        object SyncRoot { get; }

        bool TryGetCurrentState(out T state);

        /// <summary>
        /// Exposes this instance as an <see cref="IAsyncObservableTestInterface{T}"/>. All implementations
        /// must implement this interface.
        /// </summary>
        /// <remarks>
        /// Made as a separate interface to avoid it from simply showing up in Intellisense autocomplete
        /// options you (unintentionally) don't need to know about.
        /// </remarks>
        IAsyncObservableTestInterface<T> ForTests { get; }

        /// <summary>
        /// The returned Lock keeps the observable locked until it is disposed; callers hold it in a
        /// using block.
        /// </summary>
        internal Lock AddSubscriptionAndLockSelf(ISubscriptionObservableView<T> subscription);
        internal Lock RemoveSubscriptionAndLockSelf(ISubscriptionObservableView<T> subscription);

        /// <summary>
        /// Increment and decrement are meant to be called in matching pairs.
        /// </summary>
        internal void IncrementBusySubscriptionCount();
        internal void DecrementBusySubscriptionCount();
    }

    /// <summary>
    /// Extended test interface to allow consumers to wait until the observable is back in the idle state.
    /// </summary>
    public interface IAsyncObservableTestInterface<T> : IAsyncObservable<T>
    {
        /// <summary>
        /// Waits until the Observable has stopped dispatching values.
        /// </summary>
        /// <remarks>
        /// <para>This is <em>only</em> designed for tests.</para>
        /// </remarks>
        Task<bool> WaitUntilIdleAsync();
    }

    /// <summary>
    /// Test interface for observables that accept whole-state commits.
    /// </summary>
    public interface IMutableObservableTestInterface<T> : IAsyncObservableTestInterface<T>
    {
        T GetCurrentState();

        /// <summary>
        /// A read-only <see cref="IStateObservable{T}"/> that behaves the same as this observable.
        /// </summary>
        IStateObservable<T> AsStateObservable { get; }

        /// <summary>
        /// Atomically sets the state and waits until this observable and any child observables are
        /// idle.
        /// </summary>
        Task<bool> CommitAndWaitUntilIdleAsync(T newState,
            [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0);
    }

    /// <summary>
    /// A read-only observable of state.
    /// </summary>
    public interface IStateObservable<T> : IAsyncObservable<T>
    {
        /// <summary>
        /// Fetches the current state.
        /// </summary>
        T GetCurrentState();
    }

    /// <summary>
    /// Test interface of a mutable proto observable.
    /// </summary>
    public interface IMutableProtoObservableTestInterface<T> :
        IMutableObservableTestInterface<T>, IAsyncObservableTestInterface<T>
    {
        /// <summary>
        /// Applies the given mutation and waits until the observable is idle.
        /// </summary>
        Task<bool> MutateAndWaitUntilIdleAsync(System.Action<T> atomicMutation);
    }

    internal interface ICombinerSubscription
    {
        void SetOnNewStateLockedAction(System.Action onNewStateLockedAction);
        void StartSubscription();
        void StopSubscription();
        /// <summary>
        /// Tells whether the subscription has received any state yet.
        /// </summary>
        bool HasLastState { get; }
    }

    /// <summary>
    /// A view into a subscription, exposing enough to be used as an <see cref="IAsyncEnumerator{T}"/>.
    /// </summary>
    internal interface ISubscriptionEnumerableView<TValue>
    {
        void SetLoggingName(string subscriptionName);
        void SetCancellationToken(System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Valid only after MoveNextAsync has completed with true, as with IAsyncEnumerator.
        /// </summary>
        StateChange<TValue> Current { get; }
        ValueTask<bool> MoveNextAsync();
        ValueTask DisposeAsync();
    }

    /// <summary>
    /// The side of a subscription seen by the observable it subscribes to.
    /// </summary>
    internal interface ISubscriptionObservableView<T>
    {
        CallerInfo SubscriptionInfo { get; }
        /// <summary>
        /// originalCallerInfo is passed through so that resulting commits can report the caller who
        /// started the change.
        /// </summary>
        void OnNewState(T newState, CallerInfo originalCallerInfo);
    }
}
