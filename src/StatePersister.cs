using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Lock = Google.Hpe.Utils.Lock;
namespace Google.Play.Games.Observables
{
    /// <summary>
    /// A StatePersister subscribes to an observable and asynchronously persists the states of that
    /// observable to permanent storage. The state persister calls the persistence function for
    /// every state change after the initial state when the observable is created.
    ///
    /// <para>
    /// A state persister provides an interface to enable or disable persistence for an observable.
    /// </para>
    /// </summary>
    public sealed class StatePersister : IStatePersisterTestInterface, IStatePersister
    {
        private readonly ConcurrentDictionary<Task, PersistTaskInfo> _persistTasks = new();
        private readonly IAsyncTimer _asyncTimer;
        private readonly TimeSpan? _debounceTime;
        /// <summary>
        /// Starts incomplete, so a wait before the first persist stays pending until a persist
        /// finishes.
        /// </summary>
        private TaskCompletionSource<bool> _persistCompletionSourceForTest = new();
        private readonly object _lock = new();

        /// <summary>
        /// Applies only to tasks whose token is not yet cancelled when FinalizePersistenceAsync
        /// runs.
        /// </summary>
        internal static readonly TimeSpan UncancelledPersistTaskWaitTimeout = TimeSpan.FromSeconds(2);
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// asyncTimer is handed to the capped wait in FinalizePersistenceAsync.
        /// </summary>
        public StatePersister(IAsyncTimer asyncTimer = null, TimeSpan? debounceTime = null)
        {
            _asyncTimer = asyncTimer;
            _debounceTime = debounceTime;
        }

        /// <summary>
        /// Create a task that runs until the "next" persist operation completes, whether it ends in
        /// success, failure, or cancellation. After the task completes, create the next task.
        /// </summary>
        /// <returns> The task. </returns>
        Task IStatePersisterTestInterface.WaitForNextPersistCompletionAsync()
        {
            using (Lock.On(_lock))
            {
                // The source is replaced only once it has completed, so several callers waiting
                // before the next persist share one task. A completed source would complete the
                // wait at once.
                if (_persistCompletionSourceForTest.Task.IsCompleted)
                {
                    _persistCompletionSourceForTest = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                return _persistCompletionSourceForTest.Task;
            }
        }

        /// <summary>
        /// Subscribe to the given observable and call the given persist function on each state
        /// transition.
        ///
        /// The Run call will not block the caller. The internals invokes the persist function
        /// asynchronously using the ConfigureAwait(false) so that the observable will run on a
        /// separate synchronization context to permit concurrent state updates.
        /// </summary>
        /// <typeparam name="T"> The type of date to be persisted. </typeparam>
        /// <param name="observable"> The observable to subscribe to. </param>
        /// <param name="persistFunc"> The persist function to call on each state change. </param>
        /// <param name="persistInitialState">
        ///     A flag determined to persist the first observable state
        /// </param>
        /// <param name="cancellationToken">
        ///     The cancellation token to cancel the observable subscription. This must be used to
        ///     cancel the persistence.
        /// </param>
        public void Run<T>(
            IAsyncObservable<T> observable,
            Func<T, Task> persistFunc,
            CancellationToken cancellationToken,
            bool persistInitialState = false,
            [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0)
            where T : class, IEquatable<T>
        {
            Require.NotNull(observable);
            Require.NotNull(persistFunc);
            // FinalizePersistenceAsync waits without a limit only for cancelled tokens. A token
            // that cannot be cancelled would always hit the cap.
            Require.True(cancellationToken.CanBeCanceled, "cancellationToken must be cancelable");

            // The local function cannot name its own Task, so it reads it from this box when it
            // finishes. If the box is still empty then, the function leaves Task.CompletedTask in it
            // and Run removes the task once it has added it.
            Task[] persistTaskBox = new Task[1];
            var persistTask = RunObservableImpl();
            // A task that has already finished is not tracked, because its finally block found no
            // task in the box to remove.
            if (!persistTask.IsCompleted)
            {
                _persistTasks.TryAdd(persistTask, new PersistTaskInfo
                {
                    CallerInfo = (callerFilePath, callerMemberName, callerLineNumber),
                    CancellationToken = cancellationToken,
                });
                if (Interlocked.CompareExchange(ref persistTaskBox[0], persistTask, null) != null)
                {
                    _persistTasks.TryRemove(persistTask, out _);
                }
            }

            return;

            async Task RunObservableImpl()
            {
                var isInitialState = true;
                var observableEnumerable = observable.LatestChangesOfAsync(
                    state => state, cancellationToken, debounceTime: _debounceTime, asyncTimer: _asyncTimer);
                var enumerator = observableEnumerable.ConfigureAwait(false).GetAsyncEnumerator();
                try
                {
                    while (await enumerator.MoveNextAsync())
                    {
                        var currentValue = enumerator.Current;
                        // The first value is the state present at subscription. It is persisted
                        // only when persistInitialState is set.
                        if (isInitialState)
                        {
                            isInitialState = false;
                            if (!persistInitialState)
                            {
                                continue;
                            }
                        }

                        // The test signal fires in finally, so a failed persist also wakes a
                        // waiting test. The exception then ends the loop and faults the task.
                        try
                        {
                            await persistFunc(currentValue);
                        }
                        finally
                        {
                            // Indicate to the test system that a state change persist cycle has completed.
                            using (Lock.On(_lock))
                            {
                                _persistCompletionSourceForTest.TrySetResult(true);
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on every exit, including cancellation and a failed persist, so the
                    // subscription is always released.
                    await enumerator.DisposeAsync();
                    var finishedTask = Interlocked.CompareExchange(ref persistTaskBox[0], Task.CompletedTask, null);
                    if (finishedTask != null)
                    {
                        _persistTasks.TryRemove(finishedTask, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Awaiting this function will ensure that the state persister has successfully persisted the last
        /// given state. It does this by waiting on all of the persistence tasks are to complete and clears
        /// the internal collection of tasks. If any of the persistence actions throw an exception, this
        /// method will throw an AggregateException containing all of the exceptions thrown by the failed
        /// tasks. NOTE: The observable and actions registered with the given state persister are not
        /// disposed. This is the responsibility of the creator of the observables and actions.
        /// </summary>
        /// <returns> A task for await the persistence to complete.</returns>
        public async Task FinalizePersistenceAsync()
        {
            // Address the tasks that have not been canceled. Those could fall into indefinite
            // waits if it has not started its save tick.
            var result = Task.WhenAll(_persistTasks.Select(kvp =>
            {
                var (task, persistTaskInfo) = kvp;
                // Cancelled tasks are awaited in full. An uncancelled one may sit in MoveNextAsync
                // forever waiting for a state change, so its wait is capped.
                if (persistTaskInfo.CancellationToken.IsCancellationRequested)
                {
                    return task;
                }
                _log.Warn(
                    $"Persist task {persistTaskInfo.CallerInfo} not yet canceled at ",
                    $"StatePersister.FinalizePersistenceAsync",
                    $"Capping the wait time to {UncancelledPersistTaskWaitTimeout}.");
                return task.WaitAsync(
                    UncancelledPersistTaskWaitTimeout,
                    CancellationToken.None,
                    _asyncTimer);
            }));
            // Task.WhenAll copies the tasks when it is called, so clearing here drops none from
            // this wait. Tasks started after this point are not awaited.
            _persistTasks.Clear();
            await result;
        }

        /// <summary>
        /// CallerInfo names the Run call site in the warning, and CancellationToken decides whether
        /// the wait is capped.
        /// </summary>
        private struct PersistTaskInfo
        {
            public Lock.CallerInfo CallerInfo { get; init; }
            public CancellationToken CancellationToken { get; init; }
        }
    }
}
