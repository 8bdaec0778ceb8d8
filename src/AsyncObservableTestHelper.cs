using System;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Observables {
    /// <summary>
    /// Internal test-only soft synchronization primitives used by
    /// <see cref="AsyncObservable{TValue}"/> to detect when subscriptions have completed their
    /// initial data pulls from the back end. Callers wishing to wait for subscriptions should use
    /// test-only public members of this class.
    /// </summary>
    internal struct AsyncObservableTestHelper {

        /// <summary>
        /// The number of subscriptions that are counted as part of initializing. This number
        /// includes the initial fetch performed by a subscription as well as the processing the
        /// first value received by the subscription, which in some cases may require triggering an
        /// additional fetch.
        /// </summary>
        AtomicInteger _busySubscriptionCount;
        /// <summary>
        /// Holds one of the four state constants below; every change to it goes through
        /// CompareAndSet so concurrent callers never overwrite each other's transition.
        /// </summary>
        AtomicInteger _busyState;
        /// <summary>
        /// Set only by the WaitUntilIdleAsync caller that wins BusyNoAwaiter to BusyWithAwaiter,
        /// and taken back out with GetAndSet(null) by the thread that drives the count to zero, so
        /// each awaiter is resumed at most once.
        /// </summary>
        AtomicReference<TaskCompletionSource<bool>> _workAwaiter;
        /// <summary>
        /// The numeric values matter only as distinct CAS targets; WaitUntilIdleAsync throws
        /// NotSupportedException for any other value.
        /// </summary>
        const int IdleNoAwaiter = 0; // initial state; useful for coordination
        const int BusyNoAwaiter = 1; // internal state; transitional
        const int BusyWithAwaiter = 2; // internal state; transitional
        const int IdleWithAwaiter = 3; // internal state; transitional

        /// <summary>
        /// Registers that a subscription/callback is busy processing work.
        /// </summary>
        internal void IncrementBusySubscriptionCount() {
            // Only the 0 to 1 increment flips the state to busy; later increments find it already
            // busy and skip the CAS.
            if (_busySubscriptionCount.IncrementAndGet() > 1) {
                // Already increased BSC before
                // Either we got moved from Idle to Busy
                // or we are already busy.
                // Nothing should have changed in this method due to our increment by 1
                // so skip check.
            } else {
                // The CAS can fail only while a previous decrement is still moving the state
                // through IdleWithAwaiter, so spinning waits for that thread to reach
                // IdleNoAwaiter.
                if (TransitionFromIdleToBusy()) { // fast path
                    // NOP
                } else { // slow path
                    // ASSUMPTION: Helpers only transition away from Idle when waiting on the next
                    //             callback. This state change happens now, before the callback
                    //             registration that would otherwise resume and allow a
                    //             State-change or early Exception.

                    SpinWaitUtil.SpinUntil(ref this, (ref AsyncObservableTestHelper self) => {
                        return
                            self.TransitionFromIdleToBusy();
                    });
                }
            }
        }

        /// <summary>
        /// Transitions from <see cref="IdleNoAwaiter"/> to <see cref="BusyNoAwaiter"/>.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the transition succeeded <p>
        /// <c>false</c> if the transition failed due to a conflicting state change; you must retry.
        /// </returns>
        bool TransitionFromIdleToBusy() {
            return _busyState.CompareAndSet(IdleNoAwaiter, BusyNoAwaiter);
        }

        /// <summary>
        /// Registers that a subscription/callback is finished processing work.
        /// </summary>
        internal void DecrementBusySubscriptionCount(Logger log) {
            // Only the decrement that reaches zero moves the state to idle; any other result means
            // other subscriptions are still busy.
            if (_busySubscriptionCount.DecrementAndGet() > 0) {
                // NOP
                // Only need to do things when we are now Idle.
            } else {
                // The fast CAS fails when a waiter has moved the state to BusyWithAwaiter, or when
                // the waiter has published the state change but not yet stored its completion
                // source.
                if (TransitionFromBusyToIdle(log)) { // fast path
                    // NOP
                } else { // slow path
                         // Somebody changed the state since we checked above.
                         // Attempt to spin until we succeed at the change.
                    SpinWaitUtil.SpinUntil(ref this, (ref AsyncObservableTestHelper self) => {
                        return self.TransitionFromBusyToIdle(log);
                    });
                }
            }
        }
        /// <summary>
        /// Transitions from <see cref="BusyNoAwaiter"/> to <see cref="IdleNoAwaiter"/>.
        /// <p>
        /// Also supports <see cref="BusyWithAwaiter"/> to <see cref="IdleNoAwaiter"/>, if there was
        /// an existing awaiter. <p>
        /// A <see cref="IdleWithAwaiter"/> transition step is performed
        /// </summary>
        /// <returns>
        /// <c>true</c> if the transition succeeded <p>
        /// <c>false</c> if the transition failed due to a conflicting state change; you must retry.
        /// </returns>
        bool TransitionFromBusyToIdle(Logger log) {
            // most common case = first attempt at transition
            if (_busyState.CompareAndSet(BusyNoAwaiter, IdleNoAwaiter)) {
                // No awaiter registered, so nothing has to be resumed.
                return true;
            }
            else if (_busyState.Value == IdleWithAwaiter || _busyState.CompareAndSet(BusyWithAwaiter, IdleWithAwaiter)) { // First transition failed
                                                                                                                          // remove the completion source
                                                                                                                          // and resume it.
                                                                                                                          // Then attempt to cleanly transition
                                                                                                                          // away from IdleWithAwaiter

                // remove the awaiter
                var workAwaiter = _workAwaiter.GetAndSet(null);

                // Null means the waiter flipped the state but has not yet stored its completion
                // source; returning false makes the caller spin until it has.
                if (workAwaiter == null) {
                    /*
                     * In the time between checking the busy state and now, we changed from busy to
                     * idle, and another thread (WaitUntilIdleAsync) created a work-awaiter. If we
                     * tried to CAS to IdleNoAwaiter from those conditions, we would step over an
                     * IdleWithAwaiter that the waiter meant to set. We must spin again, and we will
                     * safely advance after WaitUntilIdleAsync's second step, when the busy-state
                     * goes to IdleWithAwaiter
                     */
                    return false;
                }
                else {
                    // Resume the suspended work awaiter via it's completion source...

                    log.Debug($"WaitUntilIdleAsync: now idle; resuming awaiters");
                    // We should be clear to assume idleness... if we succeeded at the IdleWithAwaiter bit flip, but not the de-waiter bit flip
                    // then further waiters will re-suspend themselves or reflip if transitioning away from idle.
                    // ASSUMPTION: only this method sets the "final" IdleNoAwaiter state. ("Finalize" of idle-but-no awaiter)

                    _ = workAwaiter.TrySetResult(true);
                    /*
                     * Seize the opportunity to seal the state with a final no-awaiter transition
                     * into finally-idle land. We should not have to worry about more precise
                     * assignments, because if we succeed at our CAS, then we know with a guarantee
                     * that nobody changed things away from or to idle.
                     */
                    return _busyState.CompareAndSet(IdleWithAwaiter, IdleNoAwaiter);
                } // end if-else workAwaiter == null
            } // end if-else busyState is BusyWithAwaiter
            else {
                /*
                 * If multiple collisions, could be dirtied and not yet clean because someone else
                 * might be fixing the clean un-bitflip.
                 *
                 * There is the in-between state of BusyWithAwaiter when we get to this step. If we
                 * can't deliver the stronger guarantee of idleness, we can at least be sure that
                 * the state before us is not clean (!= IdleNoAwaiter). If we have to do this per
                 * waiter, we also might not be the only one to have flipped State. A second
                 * instance calling this could still do the repair, even if it is one repairing two
                 * bits.
                 */
                return false;
            } // end else (change to IdleWithAwaiter failed due to being in weird state)
        } // end state transition method

        /// <summary>
        /// Suspends the caller of this method until all active subscriptions, if any, are idle.
        /// </summary>
        /// <param name="log">A <see cref="Logger"/> object</param>
        /// <returns>
        /// A <see cref="Task"/> containing <p>
        /// <b>true</b>, if this call suspended the caller while idle, <p>
        /// <b>false</b>, if this call did not suspend the caller because idle, or had
        /// already started idle </returns>
        internal Task<bool> WaitUntilIdleAsync(Logger log) {
            // spin until we have either
            //    -reached our own claim/create point, or
            //   -took advantage of somebody else's claim point, or
            //   -decided to exit because already free
            Task<bool> returnTask = null;
            // The lambda runs repeatedly until it returns true, and every true branch assigns
            // returnTask, so the returned task is never null.
            SpinWaitUtil.SpinUntil(ref this, (ref AsyncObservableTestHelper self) => {
                switch (self._busyState.Value) {
                    // Nothing is busy, so the caller gets an already-completed task holding false
                    // and no completion source is created.
                    case IdleNoAwaiter:
                        // shortcut.  don't waste waiter.
                        log.Debug($"WaitUntilIdleAsync: already idle");
                        returnTask = Task.FromResult(false);
                        return true;
                    case BusyNoAwaiter:
                        // Only one caller can win this CAS, so at most one completion source is
                        // created per busy period; losers re-read the state on the next spin.
                        if (!self._busyState.CompareAndSet(BusyNoAwaiter, BusyWithAwaiter)) {
                            // minor failure case.
                            // try CAS again
                            return false;
                        }
                        // success case.  create and save and await.
                        var busyAwaiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // Important Note:  By having all threads use the shortcut if anybody else claims the first bit-flip
                        //                  only one of us should succeed at setting up our busyawaiter.
                        self._workAwaiter.Value = busyAwaiter;
                        // RunContinuationsAsynchronously keeps the awaiting test's continuation
                        // from running inline on the thread that calls TrySetResult inside the
                        // decrement.
                        log.Debug($"WaitUntilIdleAsync: busy; suspending");

                        returnTask = busyAwaiter.Task;
                        return true;
                    // Another caller already registered; sharing its task makes every waiter
                    // resume together.
                    case BusyWithAwaiter:
                        // Medium-effort shortcut;
                        if (self._workAwaiter.Value is { } existingAwaiter) {
                            returnTask = existingAwaiter.Task;
                            return true;
                        }
                        // The winning caller has changed the state but has not yet stored its
                        // completion source, so spin until it is visible.
                        return false;
                    // The last decrement is in the middle of resuming the registered awaiter, so
                    // the subscriptions are already idle and this caller completes at once with
                    // true.
                    case IdleWithAwaiter:
                        log.Debug($"WaitUntilIdleAsync: now idle; resuming awaiters");
                        returnTask = Task.FromResult(true);
                        return true;
                    default:
                        // Unreachable while every write to _busyState uses one of the four
                        // constants.
                        throw new NotSupportedException();
                } // end switch
            });

            return returnTask;
        } // end WaitUntilIdleAsync
    }
}
