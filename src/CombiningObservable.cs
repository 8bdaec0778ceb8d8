/*
 * Derives one observable from 1, 2, 3, 6 or 12 inputs. Each factory builds the observable, adds
 * one input subscription per source with CombineLocked as its new-state action, then stores a
 * closure that reads every input's LastState. OnSubscribing and OnUnsubscribing count subscribers,
 * starting all inputs on the first and stopping them on the last. CombineLocked runs on each input
 * change and after activation. Once all inputs hold a state, it commits the closure's result, and
 * with skipEquals it drops a result equal to the published state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// An observable derived from one or more inputs. It subscribes to them only while it has
    /// subscribers of its own, publishes nothing until every input has a state, and then publishes
    /// the function of their latest states on each input change.
    /// </summary>
    internal sealed class CombiningObservable<T> : AsyncObservable<T>
    {
        /// <summary>
        /// One subscription per input, in the order added; the factories fill it before the
        /// observable is handed out.
        /// </summary>
        private readonly List<ICombinerSubscription> _inputs = new();
        /// <summary>
        /// Serializes OnSubscribing and OnUnsubscribing, so the count and the starting or stopping
        /// of inputs change together.
        /// </summary>
        private readonly object _inputsSyncRoot = new();
        /// <summary>
        /// A move from 0 to 1 starts the inputs; a move from 1 to 0 stops them.
        /// </summary>
        private int _subscriberCount;
        private readonly bool _skipEquals;
        /// <summary>
        /// The caller that made this observable; it names the observable in logs and locks.
        /// </summary>
        private readonly CallerInfo _callerInfo;
        /// <summary>
        /// Set once by CombineWith; it reads every input's LastState, so it is only called once all
        /// of them have one.
        /// </summary>
        private Func<T> _combine;

        /// <summary>
        /// Starts with the default state and not publishing, so subscribers get nothing until
        /// CombineLocked first commits.
        /// </summary>
        private CombiningObservable(bool skipEquals, string callerFilePath, string callerMemberName,
            int callerLineNumber) : base(default, startPublishing: false)
        {
            _skipEquals = skipEquals;
            // The tuple converts to CallerInfo through its implicit operator.
            _callerInfo = (callerFilePath, callerMemberName, callerLineNumber);
        }

        /// <summary>
        /// Mapping is combining over a single input: with state Score 120 and state =&gt;
        /// state.Score / 100, the closure returns 1.
        /// </summary>
        internal static IAsyncObservable<T> Map<TInput>(IAsyncObservable<TInput> input, Func<TInput, T> mapFunc,
            bool skipEquals, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            var observable = new CombiningObservable<T>(skipEquals, callerFilePath, callerMemberName, callerLineNumber);
            var input1 = observable.AddInput(input);
            return observable.CombineWith(() => mapFunc(input1.LastState));
        }

        /// <summary>
        /// Every arity keeps the same order: construct, add each input, then set the closure, so
        /// all inputs exist before any subscriber can start them.
        /// </summary>
        internal static IAsyncObservable<T> Combine<T1, T2>(IAsyncObservable<T1> observable1,
            IAsyncObservable<T2> observable2, Func<T1, T2, T> combiningFunc, bool skipEquals,
            string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            var observable = new CombiningObservable<T>(skipEquals, callerFilePath, callerMemberName, callerLineNumber);
            var input1 = observable.AddInput(observable1);
            var input2 = observable.AddInput(observable2);
            return observable.CombineWith(() => combiningFunc(input1.LastState, input2.LastState));
        }

        internal static IAsyncObservable<T> Combine<T1, T2, T3>(IAsyncObservable<T1> observable1,
            IAsyncObservable<T2> observable2, IAsyncObservable<T3> observable3, Func<T1, T2, T3, T> combiningFunc,
            bool skipEquals, string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            var observable = new CombiningObservable<T>(skipEquals, callerFilePath, callerMemberName, callerLineNumber);
            var input1 = observable.AddInput(observable1);
            var input2 = observable.AddInput(observable2);
            var input3 = observable.AddInput(observable3);
            return observable.CombineWith(() => combiningFunc(input1.LastState, input2.LastState, input3.LastState));
        }

        internal static IAsyncObservable<T> Combine<T1, T2, T3, T4, T5, T6>(IAsyncObservable<T1> observable1,
            IAsyncObservable<T2> observable2, IAsyncObservable<T3> observable3, IAsyncObservable<T4> observable4,
            IAsyncObservable<T5> observable5, IAsyncObservable<T6> observable6,
            Func<T1, T2, T3, T4, T5, T6, T> combiningFunc, bool skipEquals,
            string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            var observable = new CombiningObservable<T>(skipEquals, callerFilePath, callerMemberName, callerLineNumber);
            var input1 = observable.AddInput(observable1);
            var input2 = observable.AddInput(observable2);
            var input3 = observable.AddInput(observable3);
            var input4 = observable.AddInput(observable4);
            var input5 = observable.AddInput(observable5);
            var input6 = observable.AddInput(observable6);
            return observable.CombineWith(() => combiningFunc(input1.LastState, input2.LastState, input3.LastState,
                input4.LastState, input5.LastState, input6.LastState));
        }

        internal static IAsyncObservable<T> Combine<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(
            IAsyncObservable<T1> observable1, IAsyncObservable<T2> observable2, IAsyncObservable<T3> observable3,
            IAsyncObservable<T4> observable4, IAsyncObservable<T5> observable5, IAsyncObservable<T6> observable6,
            IAsyncObservable<T7> observable7, IAsyncObservable<T8> observable8, IAsyncObservable<T9> observable9,
            IAsyncObservable<T10> observable10, IAsyncObservable<T11> observable11, IAsyncObservable<T12> observable12,
            Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T> combiningFunc, bool skipEquals,
            string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            var observable = new CombiningObservable<T>(skipEquals, callerFilePath, callerMemberName, callerLineNumber);
            var input1 = observable.AddInput(observable1);
            var input2 = observable.AddInput(observable2);
            var input3 = observable.AddInput(observable3);
            var input4 = observable.AddInput(observable4);
            var input5 = observable.AddInput(observable5);
            var input6 = observable.AddInput(observable6);
            var input7 = observable.AddInput(observable7);
            var input8 = observable.AddInput(observable8);
            var input9 = observable.AddInput(observable9);
            var input10 = observable.AddInput(observable10);
            var input11 = observable.AddInput(observable11);
            var input12 = observable.AddInput(observable12);
            return observable.CombineWith(() => combiningFunc(input1.LastState, input2.LastState, input3.LastState,
                input4.LastState, input5.LastState, input6.LastState, input7.LastState, input8.LastState,
                input9.LastState, input10.LastState, input11.LastState, input12.LastState));
        }

        /// <summary>
        /// StartSubscription is not called here but later, from OnSubscribing.
        /// </summary>
        private CombinerInputSubscription<TInput> AddInput<TInput>(IAsyncObservable<TInput> input)
        {
            var subscription = new CombinerInputSubscription<TInput>(input, _callerInfo, SyncRoot);
            subscription.SetOnNewStateLockedAction(CombineLocked);
            _inputs.Add(subscription);
            return subscription;
        }

        private CombiningObservable<T> CombineWith(Func<T> combine)
        {
            _combine = combine;
            return this;
        }

        /// <summary>
        /// The first subscriber starts the inputs and the last one stops them, under a lock of
        /// their own that is never taken while SyncRoot or an input's lock is held, so every path
        /// takes an input's lock before SyncRoot.
        /// </summary>
        private protected override void OnSubscribing()
        {
            // A second subscriber blocks here until the first has finished starting the inputs.
            using var @lock = Lock.On(_inputsSyncRoot, _callerInfo);
            // Post-increment: only the call that takes the count from 0 to 1 goes past this line.
            if (_subscriberCount++ > 0)
                return;
            Log.Debug($"obs[{_callerInfo}] activating: subscribing to {_inputs.Count} inputs");
            foreach (var input in _inputs)
                input.StartSubscription();
            // StartSubscription records each first state without calling CombineLocked, so the
            // result is computed once here after every input has started. SyncRoot is taken
            // because CommitLocked needs it.
            using (Lock.On(SyncRoot, _callerInfo))
                CombineLocked();
        }

        private protected override void OnUnsubscribing()
        {
            using var @lock = Lock.On(_inputsSyncRoot, _callerInfo);
            // Pre-decrement: only the subscriber that takes the count from 1 to 0 stops the
            // inputs.
            if (--_subscriberCount > 0)
                return;
            Log.Debug($"obs[{_callerInfo}] deactivating: unsubscribing from {_inputs.Count} inputs");
            // Stopping clears each HasLastState, so after a later reactivation the result waits
            // for fresh first states. The old published state stays, and skipEquals compares
            // against it.
            foreach (var input in _inputs)
                input.StopSubscription();
        }

        /// <summary>
        /// Runs under SyncRoot, which the input subscriptions share.
        /// </summary>
        private void CombineLocked()
        {
            // With two inputs where only one has a state, nothing is committed and the observable
            // stays unpublished.
            if (!_inputs.All(input => input.HasLastState))
                return;
            T result = _combine();
            // TryGetCurrentState is false before the first commit, so the first full result is
            // always published. It takes SyncRoot again, which a monitor allows on the same
            // thread. With a level mapping, scores 0 then 40 both give 0, so the second is
            // dropped.
            if (_skipEquals && TryGetCurrentState(out T current) && EqualityComparer<T>.Default.Equals(current, result))
                return;
            // startPublishing turns publishing on with the first full result and hands each result
            // to every subscription.
            CommitLocked(result, _callerInfo, startPublishing: true);
        }
    }

    /// <summary>
    /// One input of a <see cref="CombiningObservable{T}"/>: keeps the input's last state and runs
    /// the combiner's action on each new one.
    /// </summary>
    internal sealed class CombinerInputSubscription<TInput> : Subscription<TInput, TInput>, ICombinerSubscription
    {
        /// <summary>
        /// Set by AddInput to the combiner's CombineLocked.
        /// </summary>
        private Action _onNewStateLockedAction;

        internal CombinerInputSubscription(IAsyncObservable<TInput> observable, CallerInfo subscriptionInfo,
            object syncRoot) : base(observable, WholeStateFilter<TInput>.Instance, subscriptionInfo, syncRoot)
        {
        }

        /// <summary>
        /// Meaningful only while HasLastState is true; it is default after starting on an input
        /// with nothing published.
        /// </summary>
        internal TInput LastState { get; private set; }

        public bool HasLastState { get; private set; }

        public void SetOnNewStateLockedAction(Action onNewStateLockedAction) =>
            _onNewStateLockedAction = onNewStateLockedAction;

        public void StartSubscription()
        {
            // When the input already publishes, its first change becomes the last state; otherwise
            // HasLastState stays false until OnNewStateLocked.
            using (StartSubscriptionAndLockSelf(out var firstChange))
            {
                HasLastState = firstChange.HasValue;
                LastState = HasLastState ? firstChange.Value.Current : default;
            }
            // Called after the using block, once the lock taken by StartSubscriptionAndLockSelf is
            // released.
            SetIdle();
        }

        public void StopSubscription()
        {
            // A restart must get a fresh first state before this input counts as ready again.
            using (StopSubscriptionAndLockSelf())
                HasLastState = false;
        }

        protected override void OnNewStateLocked(TInput newState, CallerInfo originalCallerInfo)
        {
            // Both are set before the action runs, so CombineLocked reads this input's newest
            // state.
            LastState = newState;
            HasLastState = true;
            _onNewStateLockedAction();
        }
    }
}
