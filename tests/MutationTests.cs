/*
 * Checks Mutate on MutableProtoObservable. A mutation edits a copy of the state, and the copy is
 * committed when its scope ends unless SetShouldCommit(false) is called or the delegate form
 * returns false. A second Dispose is reported on standard error rather than committing again. A
 * nested mutation throws only in a subclass that overrides ShouldDetectNestedMutation.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Xunit;

namespace Observables.Tests
{
    public class MutationTests
    {
        private sealed class StrictObservable : MutableProtoObservable<Parent>
        {
            public StrictObservable(Parent initialState) : base(initialState)
            {
            }

            /// <summary>
            /// Turning this on makes Mutate or Commit inside an open mutation throw, as
            /// NestedMutationThrowsOnlyWhereDetected expects.
            /// </summary>
            protected override bool ShouldDetectNestedMutation => true;
        }

        [Fact]
        public async Task MutateCommitsAtTheEndOfItsScopeUnlessDropped()
        {
            var observable = new MutableProtoObservable<Parent>(new Parent { Name = "a" });
            var recorder = Recorder<Parent>.Start(observable.AllChangesAsync());

            using (observable.Mutate(out var state))
            {
                state.Name = "b";
                // Inside the scope the edit is not yet visible through GetCurrentState.
                Assert.Equal("a", observable.GetCurrentState().Name);
            }
            using (var mutation = observable.Mutate(out var state))
            {
                state.Name = "dropped";
                mutation.SetShouldCommit(false);
            }
            Assert.False(observable.Mutate(state => { state.Name = "dropped"; return false; }));
            Assert.True(observable.Mutate(state => { state.Name = "c"; return true; }));
            // Each committed mutation builds on the last: "c" plus "d" gives "cd". Both dropped
            // edits leave no trace in the recorded names.
            await observable.ForTests.MutateAndWaitUntilIdleAsync(state => state.Name += "d");

            Assert.Equal(new[] { "a", "b", "c", "cd" }, Array.ConvertAll(recorder.Values, state => state.Name));
        }

        [Fact]
        public async Task SecondDisposeOnlyWarns()
        {
            var observable = new MutableProtoObservable<Parent>(new Parent { Name = "a" });
            var recorder = Recorder<Parent>.Start(observable.AllChangesAsync());
            var errors = new StringWriter();
            var standardError = Console.Error;
            // Standard error is swapped for a StringWriter to capture the warning, and the finally
            // block restores it whether or not the disposes throw.
            Console.SetError(errors);
            try
            {
                var mutation = observable.Mutate(out var state);
                state.Name = "b";
                mutation.Dispose();
                mutation.Dispose();
            }
            finally
            {
                Console.SetError(standardError);
            }

            await observable.ForTests.WaitUntilIdleAsync();
            // Two values means the initial state plus one commit, so the second Dispose added
            // nothing.
            Assert.Equal(2, recorder.Values.Length);
            Assert.Contains("extra Mutation.Dispose()", errors.ToString());
        }

        [Fact]
        public void NestedMutationThrowsOnlyWhereDetected()
        {
            var strict = new StrictObservable(new Parent { Name = "a" });
            using (strict.Mutate(out var state))
            {
                state.Name = "b";
                Assert.Throws<InvalidOperationException>(() => strict.Mutate(_ => true));
                Assert.Throws<InvalidOperationException>(() => strict.Commit(new Parent()));
            }
            Assert.Equal("b", strict.GetCurrentState().Name);

            var lenient = new MutableProtoObservable<Parent>(new Parent { Name = "a" });
            using (lenient.Mutate(out var state))
            {
                state.Name = "outer";
                // Without detection the inner mutation is allowed, but the outer one commits last,
                // so its "outer" name wins.
                lenient.Mutate(inner => { inner.Name = "inner"; return true; });
            }
            Assert.Equal("outer", lenient.GetCurrentState().Name);
        }
    }
}
