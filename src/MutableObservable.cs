using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// Base observable primitive for storing and publishing values.
    /// <para>
    /// Use `MutableObservable` to create a new, generic, TEMPLATED observable class.
    /// </para>
    /// <para>
    /// Like most classes in this package, these classes follow the serialization model for thread-safety!
    /// </para>
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MutableObservable<T> : AsyncObservable<T>, IMutableObservableTestInterface<T>
    {
        /// <summary>
        /// Null when no activation action was given; then activation and deactivation do nothing in
        /// this class.
        /// </summary>
        private readonly Action<CancellationToken> _onActive;

        /// <summary>
        /// Replaced on each activation. Its token is what the activation action receives, and
        /// cancelling it is the only deactivation signal that action gets.
        /// </summary>
        private CancellationTokenSource _deactivationSignal;

        /// <param name="initialState">initial state of this observable <see cref="AsyncObservable{T}"/></param>
        /// <param name="onActive">optional action to asynchronously run on activation; onActive can use
        /// the argument CancellationToken to stop any ongoing asynchronous work once it is invoked (does NOT need to return within a particular time)</param>
        /// <param name="syncRoot"><see cref="SyncRoot"/></param>
        /// <param name="startPublishing"><see cref="AsyncObservable{T}.InternalStartPublishing"/></param>
        public MutableObservable(T initialState, Action<CancellationToken> onActive = null, object syncRoot = null,
            bool startPublishing = true) : base(initialState, syncRoot, startPublishing)
        {
            _onActive = onActive;
        }

        /// <param name="onActive">optional action to synchronously run on activation (prefer the older 4-argument constructor if possible)</param>
        public MutableObservable(T initialState, Action onActive, Action onInactive, object syncRoot = null,
            bool startPublishing = true) : this(initialState, ToSingleAction(onActive, onInactive), syncRoot,
            startPublishing)
        {
        }

        /// <summary>
        /// Turns the synchronous pair into the token form. onInactive is registered on the
        /// activation token, so it runs when OnInactiveLocked cancels that token. If both are null
        /// this returns null, so no token source is ever created.
        /// </summary>
        private static Action<CancellationToken> ToSingleAction(Action onActive, Action onInactive)
        {
            if (onActive == null && onInactive == null)
                return null;
            if (onInactive == null)
                return _ => onActive();
            return cancellationToken =>
            {
                onActive?.Invoke();
                cancellationToken.Register(onInactive);
            };
        }

        protected override void OnActiveLocked()
        {
            if (_onActive == null) return;
            // A fresh source is needed for each activation because deactivation disposes the
            // previous one.
            _deactivationSignal = new CancellationTokenSource();
            Log.Debug($"activating");
            _onActive(_deactivationSignal.Token);
        }

        protected override void OnInactiveLocked()
        {
            // There is nothing to cancel if no activation action was ever run.
            if (_deactivationSignal == null) return;
            Log.Debug($"deactivating");
            // Cancel comes before Dispose so that registered callbacks, such as onInactive, still
            // run.
            _deactivationSignal.Cancel();
            _deactivationSignal.Dispose();
        }

        // IAsyncObservable implementation:

        public void StartPublishing(CallerInfo originalCallerInfo = default,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0) =>
            InternalStartPublishing(originalCallerInfo.Under(callerFilePath, callerMemberName, callerLineNumber));

        public IStateObservable<T> AsStateObservable => InternalAsStateObservable();

        // IMutableObservable implementation:

        public T GetCurrentState() => InternalGetCurrentState();

        public void Commit(T newState, CallerInfo originalCallerInfo = default, bool startPublishing = false,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0)
        {
            var callerInfo = originalCallerInfo.Under(callerFilePath, callerMemberName, callerLineNumber);
            // The lock is held across both validation and commit, so overrides of
            // ValidateAndTransformNewStateLocked always run under SyncRoot.
            using var @lock = Lock.On(SyncRoot, callerInfo);
            CommitLocked(ValidateAndTransformNewStateLocked(newState), callerInfo, startPublishing);
        }

        /// <summary>
        /// Returns the state that will be committed, ready to be stored and published to observers.
        /// <para>
        /// Note: This class will (always) call this immediately prior to committing/publishing so subclasses MAY
        /// implement this (highly synchronous or callback driven) procedure to modify SyncRoot [OK] or call Commit
        /// [NOT OK (BLOCKING!)] as needed to prepare the state value to be committed.
        /// </para>
        /// </summary>
        protected virtual T ValidateAndTransformNewStateLocked(T newState) => newState;

        public IMutableObservableTestInterface<T> ForTests => this;

        // IMutableObservableTestInterface implementation:

        Task<bool> IMutableObservableTestInterface<T>.CommitAndWaitUntilIdleAsync(T newState,
            string callerFilePath, string callerMemberName, int callerLineNumber)
        {
            // The caller tuple supplied by the test becomes the original caller info, so lock and
            // log attribution point at the test.
            Commit(newState, (callerFilePath, callerMemberName, callerLineNumber));
            return ForTests.WaitUntilIdleAsync();
        }
    }
}
