/*
 * Checks core MutableObservable behaviour. Commit publishes to every AllChangesAsync subscriber,
 * publishing can be deferred until StartPublishing, and the onActive and onInactive callbacks
 * follow the first and the last subscriber. Tests synchronise through ForTests, whose
 * WaitUntilIdleAsync and CommitAndWaitUntilIdleAsync complete once subscribers have taken the
 * pending changes. Recorder collects what each subscriber saw.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Xunit;

namespace Observables.Tests
{
    public class MutableObservableTests
    {
        [Fact]
        public async Task CommitIsSeenByEverySubscriber()
        {
            var observable = new MutableObservable<int>(1);
            // Both subscribers start before any commit, so each gets the current state 1 first and
            // then every commit in order.
            var first = Recorder<int>.Start(observable.AllChangesAsync());
            var second = Recorder<int>.Start(observable.AllChangesAsync());

            observable.Commit(2);
            await observable.ForTests.CommitAndWaitUntilIdleAsync(3);

            Assert.Equal(3, observable.GetCurrentState());
            Assert.Equal(new[] { 1, 2, 3 }, first.Values);
            Assert.Equal(new[] { 1, 2, 3 }, second.Values);
        }

        [Fact]
        public async Task LazyObservablePublishesNothingUntilStarted()
        {
            // With startPublishing false the observable keeps its state but sends nothing. One
            // observable is started explicitly and the other through a flag on Commit.
            var started = new MutableObservable<int>(1, startPublishing: false);
            var committed = new MutableObservable<int>(1, startPublishing: false);
            var fromStarted = Recorder<int>.Start(started.AllChangesAsync());
            var fromCommitted = Recorder<int>.Start(committed.AllChangesAsync());

            started.Commit(2);
            committed.Commit(2);
            await started.ForTests.WaitUntilIdleAsync();
            Assert.Empty(fromStarted.Values);
            // Before publishing starts, TryGetCurrentState reports no state, yet GetCurrentState
            // still returns the committed 2.
            Assert.False(started.TryGetCurrentState(out _));
            Assert.Equal(2, started.GetCurrentState());

            started.StartPublishing();
            committed.Commit(3, startPublishing: true);
            await started.ForTests.WaitUntilIdleAsync();
            await committed.ForTests.WaitUntilIdleAsync();

            // After starting, each subscriber sees only the state at that moment, never the
            // initial 1 or the earlier unpublished commits.
            Assert.Equal(new[] { 2 }, fromStarted.Values);
            Assert.Equal(new[] { 3 }, fromCommitted.Values);
            Assert.True(started.TryGetCurrentState(out var state));
            Assert.Equal(2, state);
        }

        [Fact]
        public async Task ActivationFollowsFirstAndLastSubscriber()
        {
            int activations = 0, deactivations = 0;
            // The two callbacks count activations and deactivations. The test expects one of each
            // per span in which at least one subscriber exists.
            var observable = new MutableObservable<int>(0, () => activations++, () => deactivations++);
            using var first = new CancellationTokenSource();
            using var second = new CancellationTokenSource();

            var firstRecorder = Recorder<int>.Start(observable.AllChangesAsync(first.Token));
            var secondRecorder = Recorder<int>.Start(observable.AllChangesAsync(second.Token));
            // The second subscriber joins an observable that is already active, so there is still
            // only one activation.
            Assert.Equal((1, 0), (activations, deactivations));

            first.Cancel();
            await firstRecorder.Run;
            Assert.Equal((1, 0), (activations, deactivations));
            // Cancelling the last remaining subscriber is what triggers deactivation.
            second.Cancel();
            await secondRecorder.Run;
            Assert.Equal((1, 1), (activations, deactivations));

            // Breaking out after the first change disposes the enumerator, which produces a full
            // second activate-and-deactivate cycle.
            await foreach (var _ in observable.AllChangesAsync())
                break;
            Assert.Equal((2, 2), (activations, deactivations));
        }

        [Fact]
        public async Task TokenActivationIsCancelledOnDeactivation()
        {
            var tokens = new System.Collections.Generic.List<CancellationToken>();
            // This onActive overload receives a token for each activation, and the test expects
            // that token to be cancelled when the observable goes inactive.
            var observable = new MutableObservable<int>(0, onActive: token => tokens.Add(token));

            using var cancellation = new CancellationTokenSource();
            var recorder = Recorder<int>.Start(observable.AllChangesAsync(cancellation.Token));
            Assert.False(Assert.Single(tokens).IsCancellationRequested);

            cancellation.Cancel();
            await recorder.Run;
            Assert.True(tokens[0].IsCancellationRequested);

            await foreach (var _ in observable.AllChangesAsync())
                break;
            // The later activation hands out a new token, so a second one is recorded.
            Assert.Equal(2, tokens.Count);
        }

        [Fact]
        public async Task StateObservableShowsTheSameStateAndCannotCommit()
        {
            var observable = new MutableObservable<int>(1);
            // AsStateObservable gives read access to the same state through a type that is not the
            // mutable observable.
            var view = observable.AsStateObservable;
            var recorder = Recorder<int>.Start(view.AllChangesAsync());

            await observable.ForTests.CommitAndWaitUntilIdleAsync(2);

            Assert.Equal(2, view.GetCurrentState());
            Assert.Equal(new[] { 1, 2 }, recorder.Values);
            Assert.IsNotAssignableFrom<MutableObservable<int>>(view);
        }

        [Fact]
        public async Task WaitUntilIdleWaitsForEverySubscriberToTakeEveryChange()
        {
            var observable = new MutableObservable<int>(0);
            // With no subscribers there is nothing to wait for, and the call returns false. The
            // later wait, with subscribers and a commit, returns true.
            Assert.False(await observable.ForTests.WaitUntilIdleAsync());

            var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The slow recorder is given the gate task, and the idle wait below stays pending
            // until that task is completed.
            var slow = Recorder<int>.Start(observable.AllChangesAsync(), () => gate.Task);
            var fast = Recorder<int>.Start(observable.AllChangesAsync());

            var idle = observable.ForTests.CommitAndWaitUntilIdleAsync(1);
            // A short real delay gives the fast subscriber time to finish, which shows that the
            // slow one alone keeps the wait pending.
            await Task.Delay(50);
            Assert.False(idle.IsCompleted);

            gate.SetResult();
            Assert.True(await idle);
            Assert.Equal(new[] { 0, 1 }, slow.Values);
            Assert.Equal(new[] { 0, 1 }, fast.Values);
        }
    }
}
