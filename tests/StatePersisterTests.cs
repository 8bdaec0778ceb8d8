/*
 * Tests StatePersister, which subscribes to a MutableObservable<Doc> and passes changed states to
 * a persist delegate. Persist records each Doc's text in _persisted. CommitAndWaitForPersistAsync
 * requests the next persist completion before committing, so the wait cannot miss it. The tests
 * cover cancellation ending the run, optional persisting of the initial state, rejection of an
 * uncancellable token, a failing delegate ending the run, and finalize timing out on an
 * uncancelled run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Xunit;

namespace Observables.Tests
{
    public class StatePersisterTests
    {
        private readonly List<string> _persisted = new();

        private Task Persist(Doc doc)
        {
            // Locked because the persister can invoke this delegate on a thread other than the
            // test's.
            lock (_persisted) _persisted.Add(doc.Text);
            return Task.CompletedTask;
        }

        private static async Task CommitAndWaitForPersistAsync(StatePersister persister, MutableObservable<Doc> observable,
            string text)
        {
            var persisted = ((IStatePersisterTestInterface)persister).WaitForNextPersistCompletionAsync();
            observable.Commit(new Doc(text));
            // The ten-second cap turns a persist that never arrives into a timeout instead of a
            // hang.
            await persisted.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task RunPersistsChangedStatesUntilCancelled()
        {
            var inactive = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // onInactive completes a task, which lets the test observe the persister's
            // subscription ending.
            var observable = new MutableObservable<Doc>(new Doc("a"), () => { }, () => inactive.SetResult());
            var persister = new StatePersister(debounceTime: TimeSpan.Zero);
            using var cancellation = new CancellationTokenSource();
            persister.Run(observable, Persist, cancellation.Token);

            await CommitAndWaitForPersistAsync(persister, observable, "b");
            // The equal Doc "b" committed again is not persisted a second time, as the final list
            // with a single "b" shows.
            await observable.ForTests.CommitAndWaitUntilIdleAsync(new Doc("b"));
            await CommitAndWaitForPersistAsync(persister, observable, "c");
            cancellation.Cancel();
            await persister.FinalizePersistenceAsync();

            // Cancelling the token ended the persister's subscription, shown by onInactive having
            // fired.
            Assert.True(inactive.Task.IsCompleted);
            Assert.Equal(new[] { "b", "c" }, _persisted);
        }

        [Fact]
        public async Task InitialStateIsPersistedOnlyWhenAsked()
        {
            var observable = new MutableObservable<Doc>(new Doc("a"));
            // A GatedTimer that is already open lets any debounce wait finish at once.
            var persister = new StatePersister(new GatedTimer(open: true));
            using var cancellation = new CancellationTokenSource();

            persister.Run(observable, Persist, cancellation.Token, persistInitialState: true);
            await CommitAndWaitForPersistAsync(persister, observable, "b");
            cancellation.Cancel();
            await persister.FinalizePersistenceAsync();

            Assert.Equal(new[] { "a", "b" }, _persisted);
        }

        [Fact]
        public void TokenThatCannotBeCancelledIsRejected()
        {
            var persister = new StatePersister();
            Assert.Throws<ArgumentException>(() =>
                persister.Run(new MutableObservable<Doc>(new Doc("a")), Persist, CancellationToken.None));
        }

        [Fact]
        public async Task FailingPersistEndsItsRun()
        {
            var inactive = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var observable = new MutableObservable<Doc>(new Doc("a"), () => { }, () => inactive.SetResult());
            var persister = new StatePersister(debounceTime: TimeSpan.Zero);
            using var cancellation = new CancellationTokenSource();
            // The delegate throws on the first change, and the test passes only if the
            // subscription then ends.
            persister.Run(observable, _ => throw new InvalidOperationException("disk full"), cancellation.Token);

            observable.Commit(new Doc("b"));

            await inactive.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task FinalizeCapsTheWaitForAnUncancelledRun()
        {
            var timer = new GatedTimer(open: true);
            var persister = new StatePersister(timer);
            using var cancellation = new CancellationTokenSource();
            persister.Run(new MutableObservable<Doc>(new Doc("a")), Persist, cancellation.Token);

            // The run was never cancelled, so finalize gives up, and the timer shows it asked for
            // a two-second wait.
            await Assert.ThrowsAsync<TimeoutException>(persister.FinalizePersistenceAsync);
            Assert.Equal(TimeSpan.FromSeconds(2), Assert.Single(timer.Requested));
        }
    }
}
