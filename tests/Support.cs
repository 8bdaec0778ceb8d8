/*
 * Test helpers for observable state: small clonable model types, a Recorder that drains an async
 * change stream into a locked list, and a GatedTimer whose delays all finish together once the
 * test opens one shared gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Observables;
using Google.Play.Games.ProtobufUtils;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Xunit;

// Some tests capture standard error or trace output, which every test shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Observables.Tests
{
    public sealed class Child : IDeepCloneable<Child>
    {
        public int Value { get; set; }
        public Child Clone() => new Child { Value = Value };
    }

    public sealed class Parent : IDeepCloneable<Parent>
    {
        public string Name { get; set; }
        public Child Child { get; set; }
        public Child Other { get; set; }
        public Parent Inner { get; set; }
        public MapField<string, Child> Children { get; set; } = new();
        /// <summary>
        /// A new TypedMapField is built from Children on every read, and ChildrenView returns that
        /// same kind of wrapper.
        /// </summary>
        public TypedMapField<string, Child> TypedChildren => new(Children);
        public InterfaceMapField<string, Child> ChildrenView => TypedChildren;

        /// <summary>
        /// Each nested object is cloned only when present, and the map is copied with its own
        /// Clone, so edits to the copy leave the source untouched.
        /// </summary>
        public Parent Clone() => new Parent
        {
            Name = Name, Child = Child?.Clone(), Other = Other?.Clone(), Inner = Inner?.Clone(),
            Children = Children.Clone(),
        };
    }

    public sealed record Doc(string Text);

    /// <summary>Records every change that an await foreach over the enumerable receives.</summary>
    internal sealed class Recorder<T>
    {
        private readonly List<StateChange<T>> _changes = new();

        public Task Run { get; private set; }

        public List<StateChange<T>> Changes
        {
            // A copy is taken under the lock so callers can enumerate it while the consumer keeps
            // adding.
            get { lock (_changes) return _changes.ToList(); }
        }

        public T[] Values => Changes.Select(change => change.Current).ToArray();

        /// <summary>Returns once the subscription has started and taken what it could at once.</summary>
        public static Recorder<T> Start(AsyncStateChangeEnumerable<T> changes, Func<Task> onEach = null)
        {
            var recorder = new Recorder<T>();
            recorder.Run = recorder.ConsumeAsync(changes, onEach);
            return recorder;
        }

        private async Task ConsumeAsync(AsyncStateChangeEnumerable<T> changes, Func<Task> onEach)
        {
            await foreach (var change in changes)
            {
                lock (_changes) _changes.Add(change);
                // onEach is awaited before the next change is pulled, so a test can use it to pace
                // the consumer.
                if (onEach != null) await onEach();
            }
        }
    }

    /// <summary>A timer whose delays end when the test opens its gate; it records what was asked.</summary>
    internal sealed class GatedTimer : IAsyncTimer
    {
        /// <summary>
        /// Running continuations asynchronously stops Open from running waiting delays inline on
        /// the caller's thread.
        /// </summary>
        private readonly TaskCompletionSource _gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly List<TimeSpan> Requested = new();

        public GatedTimer(bool open = false)
        {
            if (open) Open();
        }

        /// <summary>
        /// TrySetResult makes repeated calls harmless, and once the gate is open every later Delay
        /// completes at once.
        /// </summary>
        public void Open() => _gate.TrySetResult();

        public Task Delay(TimeSpan delay, CancellationToken cancellationToken)
        {
            lock (Requested) Requested.Add(delay);
            // Cancelling the token ends only this wait and leaves the gate closed for the others.
            return _gate.Task.WaitAsync(cancellationToken);
        }
    }
}
