/*
 * Covers the subscription methods and the enumerables they return. AllChangesAsync yields the
 * current state and then every commit as a change with Previous and Current. AllChangesOfAsync
 * narrows that to a selected value filtered by a change detector, and LatestChangesAsync debounces
 * bursts through a timer. Further tests cover cancellation by argument or WithCancellation, the
 * context chosen by ConfigureAwait, and SetLoggingName in trace output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Xunit;

namespace Observables.Tests
{
    public class SubscriptionTests
    {
        [Fact]
        public async Task AllChangesStartsWithTheCurrentStateThenEachCommitInOrder()
        {
            var observable = new MutableObservable<int>(5);
            var recorder = Recorder<int>.Start(observable.AllChangesAsync());

            observable.Commit(6);
            observable.Commit(6);
            await observable.ForTests.CommitAndWaitUntilIdleAsync(7);

            var changes = recorder.Changes;
            // The first change pairs the default 0 as Previous with the starting 5, and the
            // repeated commit of 6 still arrives as its own change.
            Assert.Equal(new[] { (0, 5), (5, 6), (6, 6), (6, 7) },
                changes.ConvertAll(change => (change.Previous, change.Current)));
            // A change deconstructs into Previous and Current and converts implicitly to Current.
            var (previous, current) = changes[3];
            int converted = changes[3];
            Assert.Equal((6, 7, 7), (previous, current, converted));
        }

        [Fact]
        public async Task AllChangesOfDeliversOnlyDetectedChangesOfTheSelectedValue()
        {
            var observable = new MutableObservable<(int Count, string Label)>((1, "a"));
            // The default detector passes only when Count differs, so (1, "b"), which changes only
            // the label, is skipped.
            var byDefault = Recorder<int>.Start(observable.AllChangesOfAsync(state => state.Count));
            // Only jumps of 10 or more pass. 1 to 5 is dropped, and 20 is then compared with 1,
            // the last value delivered, not with 5.
            var byJump = Recorder<int>.Start(observable.AllChangesOfAsync(state => state.Count,
                changeDetector: (previous, current) => Math.Abs(current - previous) >= 10));

            observable.Commit((1, "b"));
            observable.Commit((5, "b"));
            await observable.ForTests.CommitAndWaitUntilIdleAsync((20, "b"));

            Assert.Equal(new[] { 1, 5, 20 }, byDefault.Values);
            Assert.Equal(new[] { (0, 1), (1, 20) },
                byJump.Changes.ConvertAll(change => (change.Previous, change.Current)));
        }

        [Fact]
        public async Task LatestChangesDeliversABurstAsOneChange()
        {
            var observable = new MutableObservable<(int Count, string Label)>((1, "a"));
            var timer = new GatedTimer();
            // The closed GatedTimer holds the debounce wait open, so the three commits below pile
            // up behind it.
            var recorder = Recorder<int>.Start(observable.LatestChangesOfAsync(state => state.Count, asyncTimer: timer));
            Assert.Equal(new[] { 1 }, recorder.Values);

            observable.Commit((2, "a"));
            observable.Commit((2, "b"));
            observable.Commit((3, "b"));
            var idle = observable.ForTests.WaitUntilIdleAsync();
            timer.Open();
            await idle;

            // The burst arrives as one change from 1 to 3 that skips 2, and only one debounce wait
            // was requested, of the default length.
            Assert.Equal(new[] { (0, 1), (1, 3) }, recorder.Changes.ConvertAll(change => (change.Previous, change.Current)));
            Assert.Equal(StandardSubscriptionMethods.DefaultDebounceTime, Assert.Single(timer.Requested));
        }

        [Fact]
        public async Task LatestChangesWaitsTheDebounceTimeInRealTime()
        {
            var observable = new MutableObservable<int>(0);
            var recorder = Recorder<int>.Start(observable.LatestChangesAsync(debounceTime: TimeSpan.FromMilliseconds(200)));

            var stopwatch = Stopwatch.StartNew();
            observable.Commit(1);
            observable.Commit(2);
            await observable.ForTests.WaitUntilIdleAsync();

            // Asserts that at least 150 ms passed under a 200 ms debounce, and that commits 1 and
            // 2 arrived as a single change to 2.
            Assert.True(stopwatch.ElapsedMilliseconds >= 150, $"{stopwatch.ElapsedMilliseconds} ms");
            Assert.Equal(new[] { (0, 0), (0, 2) }, recorder.Changes.ConvertAll(change => (change.Previous, change.Current)));
        }

        [Fact]
        public async Task CancellationEndsTheLoopQuietlyAndUnsubscribes()
        {
            bool active = false;
            var observable = new MutableObservable<int>(0, () => active = true, () => active = false);
            using var argument = new CancellationTokenSource();
            using var withCancellation = new CancellationTokenSource();
            var byArgument = Recorder<int>.Start(observable.AllChangesAsync(argument.Token));
            var byWithCancellation = Recorder<int>.Start(observable.AllChangesAsync()
                .WithCancellation(withCancellation.Token).WithCancellation(CancellationToken.None));

            argument.Cancel();
            await byArgument.Run;
            // The observable is still active because the second subscription remains.
            Assert.True(active);
            withCancellation.Cancel();
            await byWithCancellation.Run;
            Assert.False(active);

            await observable.ForTests.CommitAndWaitUntilIdleAsync(1);
            // The cancelled subscription took nothing after it ended, so the commit of 1 is
            // absent.
            Assert.Equal(new[] { 0 }, byArgument.Values);
        }

        [Fact]
        public async Task ConfigureAwaitDecidesWhereTheLoopResumes()
        {
            var observable = new MutableObservable<int>(0);
            var context = new ThreadPoolContext();
            // Both enumerations start while the custom context is current, and it is cleared
            // afterwards so the rest of the test runs without it.
            SynchronizationContext.SetSynchronizationContext(context);
            Task<bool> onContext, offContext;
            try
            {
                onContext = ResumesOnAsync(observable.AllChangesAsync(), context);
                offContext = ResumesOnAsync(observable.AllChangesAsync().ConfigureAwait(false), context);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(null);
            }

            observable.Commit(1);
            Assert.True(await onContext);
            Assert.False(await offContext);
        }

        /// <summary>
        /// Returns whether the loop resumed on the given context when the value 1 arrived. The
        /// throw covers the sequence ending first.
        /// </summary>
        private static async Task<bool> ResumesOnAsync(AsyncStateChangeEnumerable<int> changes, SynchronizationContext context)
        {
            await foreach (var change in changes)
            {
                if (change.Current == 1)
                    return SynchronizationContext.Current == context;
            }
            throw new InvalidOperationException("ended early");
        }

        [Fact]
        public async Task LoggingNameNamesTheSubscriptionInItsLogLines()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                await foreach (var _ in new MutableObservable<int>(0).AllChangesAsync().SetLoggingName("my-subscription"))
                    break;
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            listener.Flush();

            // The trace output names the subscription both when it starts and when the break stops
            // it.
            Assert.Contains("sub[my-subscription] started", log.ToString());
            Assert.Contains("sub[my-subscription] stopped", log.ToString());
        }

        /// <summary>Runs posted work on the thread pool with itself as the current context.</summary>
        private sealed class ThreadPoolContext : SynchronizationContext
        {
            /// <summary>
            /// Each callback runs on a pool thread with this context set as current, so
            /// SynchronizationContext.Current matches it only for continuations posted here.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) =>
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    SetSynchronizationContext(this);
                    callback(state);
                });
        }
    }
}
