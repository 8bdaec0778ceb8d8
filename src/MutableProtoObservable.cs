/*
 * Holds a reference-type state that callers change by cloning it under the observable's lock,
 * editing the clone, and committing it when the returned Mutation scope is disposed. Mutate takes
 * the lock and hands it to the Mutation, whose Dispose calls back into
 * MaybeCommitForMutationLocked and then releases the lock, so each mutation's edit and commit
 * happen on SyncRoot. Once SplitControl has run, or an instance is built as a split child, a
 * FieldSplitManager takes over cloning and validating states. An optional check flags Mutate or
 * Commit calls made while another mutation is still open.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;
using Google.Protobuf;
using Google.Play.Games.Observables.FieldSplitting;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// The state type must be a deep-cloneable reference type so that Mutate can hand out an
    /// independent copy, and every constructor here rejects a null initial state.
    /// </summary>
    public class MutableProtoObservable<T> : MutableObservable<T>, IMutableProtoObservableTestInterface<T>
        where T : class, IDeepCloneable<T>
    {
        // non-null iff mutation in progress
        private CallerInfo? _currentMutationCallerInfo;

        /// <summary>
        /// Null until SplitControl runs or the protected split constructor builds it. Once set, it
        /// is never cleared in this class, and it decides how states are cloned and validated.
        /// </summary>
        private FieldSplitManager<T> _fieldSplitManager;

        /// <inheritdoc cref="MutableObservable{T}.MutableObservable(T, System.Action, System.Action, object, bool)"/>
        public MutableProtoObservable(T initialState, Action onActive, Action onInactive, bool startPublishing = true)
            : base(Require.NotNull(initialState), onActive, onInactive, startPublishing: startPublishing)
        {
        }

        /// <inheritdoc cref="MutableObservable{T}.MutableObservable(T, System.Action{System.Threading.CancellationToken}, object, bool)"/>
        public MutableProtoObservable(T initialState, Action<CancellationToken> onActive = null,
            bool startPublishing = true) : base(Require.NotNull(initialState), onActive, startPublishing: startPublishing)
        {
        }

        /// <inheritdoc cref="FieldSplitManager{T}"/>
        protected MutableProtoObservable(T initialState, object syncRoot, IFieldSplit fieldSplit)
            : base(Require.NotNull(initialState), syncRoot: Require.NotNull(syncRoot))
        {
            // The manager is built eagerly with the given split, so this child clones and
            // validates through it from the start. It shares whatever syncRoot the caller passes
            // in.
            GetOrCreateFieldSplitManager(Require.NotNull(fieldSplit));
        }

        /// <summary>
        /// Left false by default because this is a very expensive feature from a performance perspective. Turn this
        /// on temporarily in your code when checking for accidental nested mutations.
        /// </summary>
        protected virtual bool ShouldDetectNestedMutation => false;

        /// <summary>
        /// Throws through Fatality.Finish, naming the open mutation's caller, only when a mutation
        /// is open and ShouldDetectNestedMutation is overridden to return true. With the default of
        /// false it never throws.
        /// </summary>
        internal void CheckNotInMutationLocked(string operation)
        {
            if (_currentMutationCallerInfo.HasValue && ShouldDetectNestedMutation)
                throw Fatality.Finish(
                    $"{operation} is forbidden during an ongoing mutation of MPO<{Namer.Name<T>()}>" +
                    $" started at {_currentMutationCallerInfo}");
        }

        /// <summary>
        /// Takes SyncRoot and keeps holding it after returning. The returned Mutation owns the lock
        /// and releases it only in its Dispose, so callers must end it with using. The out state is
        /// a fresh clone, so observers see none of the edits until the commit.
        /// </summary>
        public Mutation Mutate(out T state, CallerInfo originalCallerInfo = default, bool startPublishing = false,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0)
        {
            var callerInfo = originalCallerInfo.Under(callerFilePath, callerMemberName, callerLineNumber);
            var success = false;
            // This is not a using declaration because, on success, the lock must outlive this
            // method.
            var @lock = Lock.On(SyncRoot, callerInfo);
            try
            {
                CheckNotInMutationLocked("Mutate()");
                // Marks the mutation as open; MaybeCommitForMutationLocked clears the mark.
                _currentMutationCallerInfo = callerInfo;
                state = CloneCurrentStateForMutationLocked();
                var mutation = Mutation.On(this, state, @lock, callerInfo, startPublishing);
                success = true;
                return mutation;
            }
            finally
            {
                // The lock is released here only when an exception escaped before the Mutation
                // existed, for example from the nested-mutation check or from the clone. Otherwise
                // its release belongs to the Mutation.
                if (!success)
                    @lock.Dispose();
            }
        }

        internal void MaybeCommitForMutationLocked(bool shouldCommit, T newState, CallerInfo originalCallerInfo,
            bool startPublishing)
        {
            // Cleared before committing, because ValidateAndTransformNewStateLocked runs
            // CheckNotInMutationLocked and would otherwise treat this mutation's own commit as a
            // nested one.
            _currentMutationCallerInfo = null;
            // When the Mutation was told not to commit, the clone is dropped and only the
            // open-mutation mark is cleared.
            if (shouldCommit)
                CommitLocked(ValidateAndTransformNewStateLocked(newState), originalCallerInfo, startPublishing);
        }

        /// <summary>
        /// The first call fixes the manager for the life of the observable, seeded with the current
        /// state at that moment. Later calls return that manager and ignore fieldSplit.
        /// </summary>
        private FieldSplitManager<T> GetOrCreateFieldSplitManager(IFieldSplit fieldSplit = null) =>
            _fieldSplitManager ??= new FieldSplitManager<T>(this, GetCurrentState(), fieldSplit);

        /// <summary>
        /// Runs for both a plain Commit and a Mutation's commit, so a Commit made during an open
        /// mutation is caught here when detection is on.
        /// </summary>
        protected override T ValidateAndTransformNewStateLocked(T newState)
        {
            CheckNotInMutationLocked("Commit()");
            // Without a split manager, a null state is rejected; with one, the manager decides
            // which state gets stored.
            return _fieldSplitManager == null ? Require.NotNull(newState) :
                _fieldSplitManager.ValidateAndTransformNewStateLocked(newState);
        }

        /// <summary>
        /// Without a split manager, every Mutate deep-clones the whole current state, so its cost
        /// grows with the size of T.
        /// </summary>
        private T CloneCurrentStateForMutationLocked() => _fieldSplitManager == null ?
            GetCurrentState().Clone() : _fieldSplitManager.CloneCurrentStateUnsplitPortionLocked();

        /// <summary>
        /// Convenience form that builds each split child as a plain
        /// MutableProtoObservable&lt;TSplit&gt; through the protected constructor, using the
        /// syncRoot and IFieldSplit handed to the factory.
        /// </summary>
        public MutableProtoObservable<TSplit> SplitControl<TSplit>(
            System.Linq.Expressions.Expression<Func<T, TSplit>> field,
            TSplit initialValue = null,
            SplitObservableReturnCallback onReturn = null,
            object splitContext = null,
            [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0)
            where TSplit : class, IDeepCloneable<TSplit> =>
            SplitControl<TSplit, MutableProtoObservable<TSplit>>(field, initialValue, onReturn, splitContext,
                (initialSplitValue, syncRoot, fieldControlReturner) =>
                    new MutableProtoObservable<TSplit>(initialSplitValue, syncRoot, fieldControlReturner),
                callerFilePath, callerMemberName, callerLineNumber);

        /// <summary>
        /// Subclasses supply createSplitObservable to get their own child type. The caller info
        /// comes from this call alone and is not nested under an earlier one.
        /// </summary>
        protected TMutableProtoObservable SplitControl<TSplit, TMutableProtoObservable>(
            System.Linq.Expressions.Expression<Func<T, TSplit>> field,
            TSplit initialValue,
            SplitObservableReturnCallback onReturn,
            object splitContext,
            Func<TSplit, object, IFieldSplit, TMutableProtoObservable> createSplitObservable,
            string callerFilePath,
            string callerMemberName,
            int callerLineNumber)
            where TSplit : class, IDeepCloneable<TSplit>
            where TMutableProtoObservable : MutableProtoObservable<TSplit>
        {
            CallerInfo callerInfo = (callerFilePath, callerMemberName, callerLineNumber);
            using var @lock = Lock.On(SyncRoot, callerInfo);
            // The first split creates the manager with no IFieldSplit of its own. This is how a
            // root observable differs from a split child built by the protected constructor.
            return GetOrCreateFieldSplitManager().SplitControlLocked(field, initialValue, onReturn, splitContext,
                createSplitObservable, callerInfo);
        }

        public void ReturnControlToParent(
            ReturnControlMode mode = ReturnControlMode.KeepInParent,
            object returnContext = null,
            [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0)
        {
            CallerInfo callerInfo = (callerFilePath, callerMemberName, callerLineNumber);
            using var @lock = Lock.On(SyncRoot, callerInfo);
            // An observable that never split and was not built as a split child has no manager, so
            // this call does nothing.
            _fieldSplitManager?.ReturnControlLocked(mode, returnContext, callerInfo);
        }

        public IMutableProtoObservableTestInterface<T> ForTests => this;

        // IMutableProtoObservableTestInterface implementation:

        Task<bool> IMutableProtoObservableTestInterface<T>.MutateAndWaitUntilIdleAsync(
            Action<T> atomicMutation)
        {
            // The using block disposes the Mutation, which commits the edited clone and releases
            // the lock before the wait starts.
            using (Mutate(out var state))
                atomicMutation(state);
            return ForTests.WaitUntilIdleAsync();
        }
    }

    public static class MutableProtoObservableExtensions
    {
        /// <summary>
        /// Performs a <see cref="MutableProtoObservable{T}.Mutate"/> mutation with the given `atomicMutation`
        /// that (optionally, but wisely) returns a `bool` indicating whether to commit the mutation.
        /// </summary>
        public static bool Mutate<T>(
            this MutableProtoObservable<T> protoObservable,
            Func<T, bool> atomicMutation,
            [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0
        ) where T : class, IDeepCloneable<T>
        {
            // Checked before Mutate, so a null delegate fails without taking the lock.
            Require.NotNull(atomicMutation);
            using var mutation = protoObservable.Mutate(out var state,
                (callerFilePath, callerMemberName, callerLineNumber));
            var shouldCommit = atomicMutation(state);
            // When atomicMutation returns false, SetShouldCommit(false) makes the Mutation skip
            // the commit at the end of the using scope; the lock is still released.
            mutation.SetShouldCommit(shouldCommit);
            return shouldCommit;
        }
    }
}
