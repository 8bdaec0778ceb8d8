/*
 * Lets fields of a MutableProtoObservable's state be moved into child observables, one per field
 * path, while the parent keeps the rest as an "unsplit portion". The full parent state is rebuilt
 * by cloning that portion and writing each split's last known value back in. States committed to
 * the parent pass through ValidateAndTransformNewStateLocked. Changes in a child travel through
 * FieldSplitSubscription and FieldSplit into RecreateOverallStateLocked, which commits to the
 * owner without publishing. Returning control removes a split and either merges or drops its
 * value. Every "Locked" member expects the caller to hold the owner's SyncRoot monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;
using Google.Protobuf;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// How a split-out field is treated in the parent when control of it is returned.
    /// </summary>
    public enum ReturnControlMode
    {
        /// <summary>
        /// The split-out field is kept in the parent.
        /// </summary>
        KeepInParent,

        /// <summary>
        /// The split-out field is deleted from the parent, or the parent state is recreated from the
        /// remaining split-out fields.
        /// </summary>
        DeleteFromParent,
    }
}

namespace Google.Play.Games.Observables.FieldSplitting
{
    /// <summary>
    /// Manages the "split"-ting of a <see cref="MutableProtoObservable{T}"/> whose
    /// <typeparamref name="T"/> state is composed of multiple sub-messages.
    /// </summary>
    internal sealed class FieldSplitManager<T> where T : class, IDeepCloneable<T>
    {
        private readonly MutableProtoObservable<T> _owner;
        /// <summary>
        /// Parent state with every split-out field absent. Split values go only into clones of it,
        /// except on a KeepInParent return, where the returned value is written into it directly.
        /// </summary>
        private T _currentStateUnsplitPortion;
        /// <summary>
        /// Non-null only when this manager's owner was itself created by a split. It is the link
        /// used to hand that field back to the parent manager.
        /// </summary>
        private IFieldSplit _ownerFieldSplit;
        /// <summary>
        /// One entry per active split. Entries compare by reference, since FieldSplit defines no
        /// equality of its own.
        /// </summary>
        private readonly ISet<IOwnedFieldSplit> _fieldSplits = new HashSet<IOwnedFieldSplit>();

        internal FieldSplitManager(
            MutableProtoObservable<T> owner, T currentState, IFieldSplit ownerFieldSplit = null)
        {
            _owner = Require.NotNull(owner);
            // Stored without cloning; the first split of a present field clones it before removing
            // anything.
            _currentStateUnsplitPortion = Require.NotNull(currentState);
            _ownerFieldSplit = ownerFieldSplit;
        }

        private void EnsureLocked()
        {
            Check.True(Monitor.IsEntered(_owner.SyncRoot));
        }

        /// <summary>
        /// Each split checks that the incoming state leaves its field absent but keeps its
        /// container. The splits' last values are then written into a single clone, so the caller's
        /// object is not changed. For example, with two splits the state is cloned once and AddTo
        /// runs twice. With no splits, newState is returned unchanged.
        /// </summary>
        internal T ValidateAndTransformNewStateLocked(T newState)
        {
            Require.NotNull(newState);
            EnsureLocked();

            T mutatedState = null;

            foreach (var fieldSplit in _fieldSplits)
            {
                fieldSplit.Validate(newState);

                mutatedState ??= newState.Clone();
                fieldSplit.AddTo(mutatedState);
            }

            // Assigned only after the loop, so a failing Validate leaves the previous unsplit
            // portion in place.
            _currentStateUnsplitPortion = newState;
            return mutatedState ?? newState;
        }

        /// <summary>
        /// Returns a copy, so the caller can change it without touching the stored portion.
        /// </summary>
        internal T CloneCurrentStateUnsplitPortionLocked()
        {
            return _currentStateUnsplitPortion.Clone();
        }


        /// <param name="originalCallerInfo">
        /// Information about the original caller, for diagnostic purposes.
        /// </param>
        internal TMutableProtoObservable SplitControlLocked<TSplit, TMutableProtoObservable>(
            Expression<System.Func<T, TSplit>> field,
            TSplit initialValue,
            SplitObservableReturnCallback onReturn,
            object splitContext,
            System.Func<TSplit, object, IFieldSplit, TMutableProtoObservable> createSplitObservable,
            CallerInfo originalCallerInfo)
            where TSplit : class, IDeepCloneable<TSplit>
            where TMutableProtoObservable : MutableProtoObservable<TSplit>
        {
            Require.NotNull(field);
            EnsureLocked();

            // Splitting is refused while the owner is applying a mutation.
            _owner.CheckNotInMutationLocked("Field splitting");

            FieldHandler<T, TSplit> fieldHandler = FieldHandler<T, TSplit>.Create(field);

            // A new path clashes if it equals, contains or lies inside any active split's path;
            // see EnsureNoClash.
            foreach (var existingFieldSplit in _fieldSplits)
            {
                existingFieldSplit.EnsureNoClash(fieldHandler);
            }

            FieldPresence fieldPresence = fieldHandler.GetFieldPresence(_currentStateUnsplitPortion);
            TSplit splitValue;
            switch (fieldPresence)
            {
                // The state lacks the field, so the caller's initial value becomes the split's
                // starting state.
                case FieldPresence.Absent:
                    Require.NotNull(initialValue,
                        $"Current state missing field {fieldHandler}, " +
                        $"initial value must be provided");
                    splitValue = initialValue;
                    break;
                case FieldPresence.Present:
                    Require.True(initialValue == null,
                        $"Current state has field {fieldHandler}, " +
                        $"initial value must not be provided");

                    // Clone the state so we don't interfere with the client holding the state.
                    if (_fieldSplits.Count == 0)
                    {
                        _currentStateUnsplitPortion = _currentStateUnsplitPortion.Clone();
                    }

                    // The value is read and then removed, which moves it out of the unsplit
                    // portion.
                    splitValue = fieldHandler.GetField(_currentStateUnsplitPortion);
                    fieldHandler.RemoveField(_currentStateUnsplitPortion);
                    break;
                case FieldPresence.ContainerMissing:
                    throw new System.InvalidOperationException(
                        $"Current state missing container for field {fieldHandler} to be split out");
                default:
                    throw new System.NotSupportedException($"Unimplemented: {fieldPresence}");
            }

            // The split is registered before the child is created and observed.
            FieldSplit<TSplit> fieldSplit = new(this, fieldHandler, onReturn, splitContext);
            _fieldSplits.Add(fieldSplit);

            TMutableProtoObservable splitObservable =
                createSplitObservable(splitValue, _owner.SyncRoot, fieldSplit);
            // Observe records the child's initial state as LastSplitState. It must run before any
            // rebuild, because AddTo fails while no subscription exists.
            fieldSplit.Observe(splitObservable, originalCallerInfo);

            // A present field was only moved, so the owner's committed state is unchanged. An
            // absent field's initial value is new to the parent and has to be committed.
            if (fieldPresence == FieldPresence.Absent)
            {
                RecreateOverallStateLocked(originalCallerInfo);
            }

            return splitObservable;
        }

        private void RecreateOverallStateLocked(CallerInfo originalCallerInfo)
        {
            EnsureLocked();

            // Split values go into a clone, so the stored unsplit portion keeps them absent.
            T mutatedState = _currentStateUnsplitPortion.Clone();

            foreach (var fieldSplit in _fieldSplits)
            {
                fieldSplit.AddTo(mutatedState);
            }

            _owner.CommitLocked(mutatedState, originalCallerInfo, startPublishing: false);
        }

        /// <summary>
        /// Does nothing when this owner was never split from a parent, or when control was already
        /// returned. Every nested split must be returned first.
        /// </summary>
        internal void ReturnControlLocked(
            ReturnControlMode mode,
            object returnContext,
            CallerInfo originalCallerInfo)
        {
            EnsureLocked();

            var ownerFieldSplit = _ownerFieldSplit;
            if (ownerFieldSplit == null)
            {
                return;
            }

            Check.True(_fieldSplits.Count == 0,
                $"Cannot return control with still active split fields");

            // Control may only be returned once.
            _ownerFieldSplit = null;

            // The parent-side FieldSplit removes itself from the parent manager, stops its
            // subscription and runs the return callback.
            ownerFieldSplit.ReturnControlLocked(mode, returnContext, originalCallerInfo);
        }

        /// <summary>
        /// Runs in the parent manager when a child hands its field back. Check.True fails if the
        /// split is no longer active.
        /// </summary>
        private void OnSplitFieldReturnControlLocked(
            IOwnedFieldSplit fieldSplit, ReturnControlMode mode, CallerInfo originalCallerInfo)
        {
            EnsureLocked();
            _owner.CheckNotInMutationLocked("Field returning from a split observable");

            Check.True(_fieldSplits.Remove(fieldSplit));

            switch (mode)
            {
                case ReturnControlMode.KeepInParent:
                    // Merges the child's last value into the unsplit portion; nothing is committed
                    // here.
                    fieldSplit.AddTo(_currentStateUnsplitPortion);
                    break;
                case ReturnControlMode.DeleteFromParent:
                    if (_fieldSplits.Count == 0)
                    {
                        // No other splits remain, so the unsplit portion is already the whole
                        // state and is committed as is.
                        _owner.CommitLocked(
                            _currentStateUnsplitPortion, originalCallerInfo, startPublishing: false);
                    }
                    else
                    {
                        RecreateOverallStateLocked(originalCallerInfo);
                    }

                    break;
                default:
                    throw new System.NotSupportedException($"Unimplemented {mode}");
            }
        }

        /// <summary>
        /// Manages a single field split out from the overall state.
        /// </summary>
        private sealed class FieldSplit<TSplit> : IOwnedFieldSplit where TSplit : class, IDeepCloneable<TSplit>
        {
            private readonly FieldSplitManager<T> _owner;
            private readonly FieldHandler<T, TSplit> _fieldHandler;
            private readonly SplitObservableReturnCallback _onReturn;
            private readonly object _splitContext;

            /// <summary>
            /// Assigned by Observe. AddTo and ReturnControlLocked fail their Check.NotNull until
            /// then.
            /// </summary>
            private FieldSplitSubscription<TSplit> _subscription;

            internal FieldSplit(
                FieldSplitManager<T> owner,
                FieldHandler<T, TSplit> fieldHandler,
                SplitObservableReturnCallback onReturn,
                object splitContext)
            {
                _owner = owner;
                _fieldHandler = fieldHandler;
                _onReturn = onReturn;
                _splitContext = splitContext;
            }

            /// <summary>
            /// Called for each state committed to the parent. Present and ContainerMissing both
            /// throw ArgumentException, so only Absent passes.
            /// </summary>
            public void Validate(T overallState)
            {
                FieldPresence fieldPresence = _fieldHandler.GetFieldPresence(overallState);
                switch (fieldPresence)
                {
                    case FieldPresence.Absent:
                        break;
                    case FieldPresence.Present:
                        throw new System.ArgumentException(
                            $"Committing state must not set split-out field {_fieldHandler}");
                    case FieldPresence.ContainerMissing:
                        throw new System.ArgumentException(
                            $"Committing state missing container for split-out field {_fieldHandler}");
                    default:
                        throw new System.NotSupportedException($"Unimplemented: {fieldPresence}");
                }
            }

            public void AddTo(T overallState)
            {
                _fieldHandler.SetField(
                    overallState, Check.NotNull(_subscription).LastSplitState);
            }

            /// <summary>
            /// Compares only the first min(length) segments of both paths. Existing a.b against new
            /// a.b.c shares the prefix a.b and is rejected, while a.b against a.c differs and is
            /// allowed.
            /// </summary>
            public void EnsureNoClash(IFieldHandler newFieldHandler)
            {
                var prefixSegmentCount = Math.Min(_fieldHandler.Path.Count, newFieldHandler.Path.Count);
                Require.False(_fieldHandler.Path.Take(prefixSegmentCount)
                        .SequenceEqual(newFieldHandler.Path.Take(prefixSegmentCount)),
                    $"Field {newFieldHandler} clashes with {_fieldHandler}");
            }

            public void Observe(IAsyncObservable<TSplit> observable, CallerInfo originalCallerInfo)
            {
                _subscription = new FieldSplitSubscription<TSplit>(observable, originalCallerInfo, this);
                _subscription.StartSubscription();
            }

            /// <summary>
            /// A child state change triggers a rebuild and commit of the parent's whole state.
            /// </summary>
            void IFieldSplit.OnNewStateLocked(CallerInfo originalCallerInfo)
            {
                _owner._owner.CheckNotInMutationLocked("State change from a split observable");
                _owner.RecreateOverallStateLocked(originalCallerInfo);
            }

            void IFieldSplit.ReturnControlLocked(
                ReturnControlMode mode, object returnContext, CallerInfo originalCallerInfo)
            {
                var subscription = Check.NotNull(_subscription);
                // Parent bookkeeping runs first. The subscription is then stopped, and the
                // callback runs while the subscription's lock is held.
                _owner.OnSplitFieldReturnControlLocked(this, mode, originalCallerInfo);

                using Lock _ = subscription.StopSubscriptionAndLockSelf();
                _onReturn?.Invoke(_splitContext, returnContext);
            }
        }

        private interface IOwnedFieldSplit : IFieldSplit
        {
            void Validate(T overallState);
            void AddTo(T overallState);
            void EnsureNoClash(IFieldHandler newFieldHandler);
        }
    }

    /// <summary>
    /// Subscribes to a child observable with a whole-state filter. It keeps the child's latest
    /// state for AddTo and forwards each change to the owning split.
    /// </summary>
    internal class FieldSplitSubscription<TSplit> : Subscription<TSplit, TSplit>
    {
        private readonly IFieldSplit _fieldSplit;

        /// <summary>
        /// The most recent state of this split field.
        /// </summary>
        internal TSplit LastSplitState { get; private set; }

        public FieldSplitSubscription(
            IAsyncObservable<TSplit> observable, CallerInfo subscriptionInfo, IFieldSplit fieldSplit)
            : base(observable, WholeStateFilter<TSplit>.Instance, subscriptionInfo, observable.SyncRoot)
        {
            _fieldSplit = Require.NotNull(fieldSplit);
        }

        /// <summary>
        /// The initial state is required and recorded directly, without triggering a parent
        /// rebuild. SetIdle runs after the subscription's lock is released.
        /// </summary>
        public void StartSubscription()
        {
            using (StartSubscriptionAndLockSelf(out var stateChange))
            {
                Check.True(stateChange.HasValue);
                LastSplitState = stateChange.Value.Current;
            }

            SetIdle();
        }

        protected override void OnNewStateLocked(TSplit newState, CallerInfo originalCallerInfo)
        {
            // Must be updated before the rebuild, because the rebuild reads it through AddTo.
            LastSplitState = newState;
            _fieldSplit.OnNewStateLocked(originalCallerInfo);
        }
    }
}
