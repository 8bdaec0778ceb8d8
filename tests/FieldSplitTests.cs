/*
 * Tests splitting a field or map entry of a protobuf-backed MutableProtoObservable into its own
 * observable with SplitControl. Each test builds a fresh Parent from NewParent and splits it with
 * a selector lambda. It then commits or mutates through the split and reads the result back from
 * the parent's current state. The tests also pin the splitting rules: an absent field needs an
 * initial value and a present one must not get one, a field cannot be split twice, and parent
 * commits that set a split field are refused until control is returned.
 */
using System;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Xunit;

namespace Observables.Tests
{
    public class FieldSplitTests
    {
        /// <summary>
        /// Every test starts from the same state: Child holds 1, and the Children map has one
        /// entry, "a", holding 10. Other is not set.
        /// </summary>
        private static Parent NewParent() => new Parent
        {
            Name = "p", Child = new Child { Value = 1 }, Children = { ["a"] = new Child { Value = 10 } },
        };

        [Fact]
        public async Task ChildCommitsAndMutationsShowInTheParent()
        {
            var parent = new MutableProtoObservable<Parent>(NewParent());
            // The recorder starts before the split, so it sees the initial state and then the two
            // child changes. The expected 1, 2, 3 shows that a Commit and a Mutate on the split
            // each reach parent subscribers as a separate change.
            var recorder = Recorder<Parent>.Start(parent.AllChangesAsync());
            var child = parent.SplitControl(state => state.Child);
            Assert.Equal(1, child.GetCurrentState().Value);

            child.Commit(new Child { Value = 2 });
            using (child.Mutate(out var state))
                state.Value = 3;
            await parent.ForTests.WaitUntilIdleAsync();

            Assert.Equal(new[] { 1, 2, 3 }, Array.ConvertAll(recorder.Values, state => state.Child.Value));
            Assert.Equal(3, parent.GetCurrentState().Child.Value);
        }

        [Fact]
        public void AbsentFieldTakesTheInitialValueAndNeedsOne()
        {
            var parent = new MutableProtoObservable<Parent>(NewParent());
            // Other is not set, so splitting it without an initial value throws. Child is set, so
            // supplying an initial value for it is rejected.
            Assert.Throws<ArgumentNullException>(() => parent.SplitControl(state => state.Other));
            Assert.Throws<ArgumentException>(() => parent.SplitControl(state => state.Child, new Child()));

            // The initial value is written into the parent when the split is made, which the next
            // assertion reads back as 7.
            var other = parent.SplitControl(state => state.Other, new Child { Value = 7 });

            Assert.Equal(7, parent.GetCurrentState().Other.Value);
            other.Commit(new Child { Value = 8 });
            Assert.Equal(8, parent.GetCurrentState().Other.Value);
        }

        [Fact]
        public void MapEntriesSplitFromMapFieldAndTypedMapField()
        {
            var parent = new MutableProtoObservable<Parent>(NewParent());
            var key = "a";
            var present = parent.SplitControl(state => state.Children[key]);
            // TypedChildren and ChildrenView reach the same map as Children: the final assertion
            // reads "b" and "c" back from Children.
            var absent = parent.SplitControl(state => state.TypedChildren["b"], new Child { Value = 20 });
            var viewed = parent.SplitControl(state => state.ChildrenView["c"], new Child { Value = 30 });

            present.Commit(new Child { Value = 11 });
            absent.Commit(new Child { Value = 21 });
            viewed.Commit(new Child { Value = 31 });

            var children = parent.GetCurrentState().Children;
            // 11 replaces the original 10, and "b" and "c" hold their committed values rather than
            // the initial 20 and 30.
            Assert.Equal((11, 21, 31), (children["a"].Value, children["b"].Value, children["c"].Value));
        }

        [Fact]
        public void SplitsAndParentCommitsThatWouldClashAreRejected()
        {
            var parent = new MutableProtoObservable<Parent>(NewParent());
            // A path two levels deep, through Inner, is refused, while a direct field is accepted
            // on the next line.
            Assert.Throws<InvalidOperationException>(() => parent.SplitControl(state => state.Inner.Child));
            parent.SplitControl(state => state.Child);

            Assert.Throws<ArgumentException>(() => parent.SplitControl(state => state.Child));
            var withChild = NewParent();
            // NewParent sets Child, which the split now owns, so committing it to the parent is
            // refused.
            Assert.Throws<ArgumentException>(() => parent.Commit(withChild));

            // With Child cleared, the commit touches only unsplit fields, and the split Child
            // keeps its value 1 instead of being erased by the null.
            withChild.Child = null;
            withChild.Name = "q";
            parent.Commit(withChild);
            Assert.Equal(("q", 1), (parent.GetCurrentState().Name, parent.GetCurrentState().Child.Value));
        }

        [Fact]
        public void ReturnedFieldIsKeptOrDeletedAndReported()
        {
            var parent = new MutableProtoObservable<Parent>(NewParent());
            var returns = new System.Collections.Generic.List<(object, object)>();
            // The splitContext given here and the returnContext given at return time reach
            // onReturn as a pair, so one callback can tell the splits apart.
            var kept = parent.SplitControl(state => state.Child,
                onReturn: (splitContext, returnContext) => returns.Add((splitContext, returnContext)), splitContext: "kept");
            var deleted = parent.SplitControl(state => state.Children["a"],
                onReturn: (splitContext, returnContext) => returns.Add((splitContext, returnContext)), splitContext: "deleted");
            kept.Commit(new Child { Value = 5 });

            // KeepInParent leaves the split's last value, 5, in the parent, while DeleteFromParent
            // removes map key "a".
            kept.ReturnControlToParent(ReturnControlMode.KeepInParent, returnContext: 1);
            deleted.ReturnControlToParent(ReturnControlMode.DeleteFromParent, returnContext: 2);

            Assert.Equal(new[] { ((object)"kept", (object)1), ("deleted", 2) }, returns);
            var state = parent.GetCurrentState();
            Assert.Equal(5, state.Child.Value);
            Assert.False(state.Children.ContainsKey("a"));
            // Once control is returned, Child is no longer split, so a full parent commit that
            // sets it is accepted and replaces 5 with 1.
            parent.Commit(NewParent());
            Assert.Equal(1, parent.GetCurrentState().Child.Value);
        }
    }
}
