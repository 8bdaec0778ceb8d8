/*
 * Tests the operators that derive observables from others. Map applies a function to each state
 * and can skip equal results. Combine joins two to twelve inputs through a function of their
 * latest values. The tests also check that argument errors surface at the call, that a derived
 * observable subscribes to its inputs only while it has subscribers, and that subscribing to a Map
 * during concurrent commits completes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Xunit;

namespace Observables.Tests
{
    public class OperatorTests
    {
        [Fact]
        public async Task MapPublishesDerivedValuesAndSkipsEqualOnesWhenAsked()
        {
            var observable = new MutableObservable<int>(1);
            // Integer division maps 1 and 5 to 0 and 25 to 2. The plain map therefore publishes 0,
            // 0, 2, and the skipEquals map drops the repeated 0.
            var tenths = observable.Map(value => value / 10);
            var distinctTenths = observable.Map(value => value / 10, skipEquals: true);
            var all = Recorder<int>.Start(tenths.AllChangesAsync());
            var distinct = Recorder<int>.Start(distinctTenths.AllChangesAsync());

            observable.Commit(5);
            await observable.ForTests.CommitAndWaitUntilIdleAsync(25);
            // Each derived observable is waited on as well, so both recorders have taken every
            // result before the assertions.
            await tenths.ForTests.WaitUntilIdleAsync();
            await distinctTenths.ForTests.WaitUntilIdleAsync();

            Assert.Equal(new[] { 0, 0, 2 }, all.Values);
            Assert.Equal(new[] { 0, 2 }, distinct.Values);
        }

        [Fact]
        public void NullArgumentsThrowAtTheCall()
        {
            IAsyncObservable<int> observable = new MutableObservable<int>(1);
            // These assertions require the errors to be thrown when Map or Combine is called, not
            // when the result is first enumerated.
            Assert.Throws<ArgumentNullException>(() => ((IAsyncObservable<int>)null).Map(value => value));
            Assert.Throws<ArgumentNullException>(() => observable.Map<int, int>(null));
            Assert.Throws<ArgumentNullException>(() => observable.Combine(null, (int a, int b) => a + b));
            Assert.Throws<ArgumentNullException>(() => observable.Combine(observable, (Func<int, int, int>)null));
        }

        [Fact]
        public async Task CombineWaitsForEveryInputThenFollowsEachOne()
        {
            var first = new MutableObservable<int>(1);
            // second is not publishing, so Combine has no value for it and neither combined
            // observable emits until it starts.
            var second = new MutableObservable<string>("a", startPublishing: false);
            var third = new MutableObservable<int>(100);
            var pair = first.Combine(second, (number, text) => $"{text}{number}");
            var triple = first.Combine(second, third, (number, text, other) => $"{text}{number + other}");
            var pairs = Recorder<string>.Start(pair.AllChangesAsync());
            var triples = Recorder<string>.Start(triple.AllChangesAsync());
            Assert.Empty(pairs.Values);

            second.StartPublishing();
            first.Commit(2);
            second.Commit("b");
            third.Commit(200);
            await pair.ForTests.WaitUntilIdleAsync();
            await triple.ForTests.WaitUntilIdleAsync();

            // After second starts with "a", the starting values give "a1", and each later commit
            // to any input adds one result, "a2" then "b2". The triple adds third's 100 and then
            // 200, which ends at "b202".
            Assert.Equal(new[] { "a1", "a2", "b2" }, pairs.Values);
            Assert.Equal(new[] { "a101", "a102", "b102", "b202" }, triples.Values);
        }

        [Fact]
        public async Task CombineOfSixAndTwelveInputsUsesTheLatestOfEach()
        {
            var inputs = Enumerable.Range(1, 12).Select(value => new MutableObservable<int>(value)).ToArray();
            // The six-way string lists inputs 1 to 6 in order, so setting the sixth to 0 gives
            // "123450".
            var six = inputs[0].Combine(inputs[1], inputs[2], inputs[3], inputs[4], inputs[5],
                (a, b, c, d, e, f) => $"{a}{b}{c}{d}{e}{f}");
            // Inputs 1 to 12 sum to 78. Setting inputs[5] (value 6) to 0 gives 72, and then
            // setting inputs[11] (value 12) to 0 gives 60.
            var twelve = inputs[0].Combine(inputs[1], inputs[2], inputs[3], inputs[4], inputs[5], inputs[6],
                inputs[7], inputs[8], inputs[9], inputs[10], inputs[11],
                (a, b, c, d, e, f, g, h, i, j, k, l) => a + b + c + d + e + f + g + h + i + j + k + l);
            var sixes = Recorder<string>.Start(six.AllChangesAsync());
            var twelves = Recorder<int>.Start(twelve.AllChangesAsync());

            inputs[5].Commit(0);
            inputs[11].Commit(0);
            await six.ForTests.WaitUntilIdleAsync();
            await twelve.ForTests.WaitUntilIdleAsync();

            Assert.Equal(new[] { "123456", "123450" }, sixes.Values);
            Assert.Equal(new[] { 78, 72, 60 }, twelves.Values);
        }

        [Fact]
        public async Task DerivedObservableSubscribesToItsInputsOnlyWhileSubscribed()
        {
            int activations = 0, deactivations = 0;
            var input = new MutableObservable<int>(1, () => activations++, () => deactivations++);
            var doubled = input.Map(value => value * 2);
            // Creating the Map alone does not subscribe to its input.
            Assert.Equal(0, activations);

            await foreach (var change in doubled.AllChangesAsync())
            {
                Assert.Equal(2, change.Current);
                break;
            }
            // One subscription to the map activated and then deactivated the input exactly once.
            Assert.Equal((1, 1), (activations, deactivations));

            // The commit happens while nothing subscribes to the map, yet the next subscription
            // still starts from the input's current value, doubled to 10.
            input.Commit(5);
            await foreach (var change in doubled.AllChangesAsync())
            {
                Assert.Equal(10, change.Current);
                break;
            }
            Assert.Equal((2, 2), (activations, deactivations));
        }

        [Fact]
        public async Task SubscribingToAMapWhileItsInputIsCommittedDoesNotHang()
        {
            var input = new MutableObservable<int>(0);
            var doubled = input.Map(value => value * 2);
            using var done = new CancellationTokenSource();
            // One task commits as fast as it can while the other subscribes and unsubscribes 5000
            // times. The timeouts make a hang fail the test instead of stalling it.
            var committer = Task.Run(() =>
            {
                for (int value = 1; !done.IsCancellationRequested; value++)
                    input.Commit(value);
            });
            var subscriber = Task.Run(async () =>
            {
                for (int round = 0; round < 5000; round++)
                    await foreach (var change in doubled.AllChangesAsync())
                        break;
            });

            await subscriber.WaitAsync(TimeSpan.FromSeconds(20));
            done.Cancel();
            await committer.WaitAsync(TimeSpan.FromSeconds(20));
        }
    }
}
