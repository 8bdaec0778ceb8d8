/*
 * Base class for a subscription to an IAsyncObservable that turns each new state into a
 * StateChange of a filtered value while remembering the last selected value. Starting registers
 * with the observable under its lock, derives a first change from the current state if one exists,
 * and returns a lock on SyncRoot taken before the observable's lock is released. An atomic
 * stopped, idle or busy state makes each move into or out of busy adjust the observable's busy
 * subscription count once. Subclasses implement OnNewStateLocked, which runs while SyncRoot is
 * held.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Observables {
  public abstract class Subscription<T, TValue> : ISubscriptionObservableView<T> {
    private const int BusyStateStopped = 0;
    private const int BusyStateIdle = 1;
    private const int BusyStateBusy = 2;

    private readonly IAsyncObservable<T> _observable;
    private readonly IValueFilter<T, TValue> _valueFilter;
    private AtomicInteger _busyState;
    private bool _hasPrevious;
    private TValue _previous;

    protected Subscription(
        IAsyncObservable<T> observable,
        IValueFilter<T, TValue> valueFilter,
        CallerInfo subscriptionInfo,
        object syncRoot = null) {
      _observable = Require.NotNull(observable);
      _valueFilter = Require.NotNull(valueFilter);
      SubscriptionInfo = subscriptionInfo;
      // Defaults to the subscription itself; passing a shared object makes several subscriptions
      // serialize on one lock.
      SyncRoot = syncRoot ?? this;
    }

    private protected static readonly Logger Log =
        Logger.ForTag(
          typeof(T) == typeof(TValue) ?
          $"Sub<{Namer.Name<T>()}>" :
          $"Sub<{Namer.Name<T>()},{Namer.Name<TValue>()}>");

    public CallerInfo SubscriptionInfo { get; }

    protected object SyncRoot { get; }

    /// <summary>
    /// Logs fatally and throws when the calling thread does not hold the SyncRoot monitor.
    /// </summary>
    private protected void RequireLocked([CallerMemberName] string callerMemberName = null)
    {
      if (!Monitor.IsEntered(SyncRoot)) {
        Log.Fatal(FormattableStringFactory.Create(
            "{0} must be called while locking on {1}", callerMemberName, nameof(SyncRoot)));
        throw new InvalidOperationException($"Implementation error in {SubscriptionInfo}");
      }
    }

    /// <summary>
    /// Fails if the subscription is not stopped; the caller must dispose the returned lock, and a
    /// first change marks the subscription busy.
    /// </summary>
    protected Lock StartSubscriptionAndLockSelf(out StateChange<TValue>? firstChange) {
      Check.True(HandleBusyStateOnStart(), $"sub[{SubscriptionInfo}] already started");

      using (Lock observableLock = _observable.AddSubscriptionAndLockSelf(this)) {
        if (_observable.TryGetCurrentState(out T state)) {
          firstChange = CreateAndRememberFirstStateChangeLocked(state);
        } else {
          firstChange = null;
        }
        // Taken while the observable lock is still held, so a state delivered through OnNewState
        // waits on SyncRoot until the caller has handled firstChange.
        var subLock = Lock.On(SyncRoot, SubscriptionInfo);
        observableLock.Dispose();
        if (firstChange != null) {
          SetBusy();
        }
        return subLock;
      }
    }

    private StateChange<TValue> CreateAndRememberFirstStateChangeLocked(T firstState) {
      // The first state change is from unselected to whatever the filter selects
      TValue selected = _valueFilter.SelectFirst(firstState);
      _hasPrevious = true;
      _previous = selected;
      // The previous value of the first change is default(TValue).
      return new StateChange<TValue>(default(TValue), selected);
    }

    void ISubscriptionObservableView<T>.OnNewState(T newState, CallerInfo originalCaller) {
      using var subLock = Lock.On(SyncRoot, originalCaller);
      try {
        OnNewStateLocked(newState, originalCaller);
      } catch (Exception e) {
        Log.Fatal($"sub[{SubscriptionInfo}] OnNewStateLocked faulted with {e:full}");
        throw;
      }
    }

    protected abstract void OnNewStateLocked(T newState, CallerInfo originalCallerInfo);

    /// <summary>
    /// Without a remembered value the change comes from SelectFirst; otherwise SelectNext decides,
    /// and false leaves _previous unchanged.
    /// </summary>
    protected bool TryCreateNextChangeLocked(T state, out StateChange<TValue> nextChange) {
      RequireLocked();
      if (!_hasPrevious) {
        nextChange = CreateAndRememberFirstStateChangeLocked(state);
        return true;
      }

      TValue prev = _previous;
      if (_valueFilter.SelectNext(state, prev, out TValue selected)) {
        nextChange = new StateChange<TValue>(prev, selected);
        _previous = selected;
        return true;
      } else {
        nextChange = default(StateChange<TValue>);
        return false;
      }
    }

    /// <summary>
    /// Busy state is reset before unregistering, and the returned SyncRoot lock is taken before the
    /// observable lock is released.
    /// </summary>
    protected internal Lock StopSubscriptionAndLockSelf() {
      HandleBusyStateOnStop();
      using (_observable.RemoveSubscriptionAndLockSelf(this)) {
        return Lock.On(SyncRoot, SubscriptionInfo);
      }
    }

    /// <returns> true if originally stopped, false if concurrently stopped</returns>
    private bool HandleBusyStateOnStart() {
      // Succeeds only from Stopped, so a stopped subscription can be started again.
      return _busyState.CompareAndSet(BusyStateStopped, BusyStateIdle);
    }

    /// <summary>
    /// A no-op when stopped or already busy, so the count rises once per idle-to-busy move.
    /// </summary>
    protected void SetBusy() {
      if (_busyState.CompareAndSet(BusyStateIdle, BusyStateBusy)) {
        _observable.IncrementBusySubscriptionCount();
      }
    }

    protected void SetIdle() {
      if (_busyState.CompareAndSet(BusyStateBusy, BusyStateIdle)) {
        _observable.DecrementBusySubscriptionCount();
      }
    }

    private void HandleBusyStateOnStop() {
      // The count is decremented only when the previous state was busy, keeping increments and
      // decrements paired.
      int prev = _busyState.GetAndSet(BusyStateStopped);      // return value is previous
      if (prev == BusyStateBusy) {
        _observable.DecrementBusySubscriptionCount();
      }
    }
  }

  /// <summary>
  /// Passes each state through unchanged; SelectNext always returns true, so every state produces a
  /// change even when equal to the previous one.
  /// </summary>
  public sealed class WholeStateFilter<T> : IValueFilter<T, T> {
    public static readonly WholeStateFilter<T> Instance = new WholeStateFilter<T>();

    private WholeStateFilter() { }

    public T SelectFirst(T state) {
      return state;
    }

    public bool SelectNext(T state, T previous, out T value) {
      value = state;
      return true;
    }
  }
}
