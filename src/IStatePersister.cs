using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// Contract for saving observed state in the background through a caller-supplied save routine.
    /// Run requires T to be a reference type implementing IEquatable&lt;T&gt;. The compiler fills
    /// the caller file, member and line parameters at each call site, so callers normally leave
    /// them unset.
    /// </summary>
    public interface IStatePersister
    {
        // <param name="observable">The observable to be persisted.</param>
        // <param name="persistFunc">The function to be called when persisting the state. Implemented client-side.</param>
        // <param name="cancellationToken">The cancellation token to cancel the subscription of substates to combine.</param>
        // <param name="persistInitialState">If true, the initial state of the observable at time of subscription will be persisted.</param>
        void Run<T>(IAsyncObservable<T> observable, Func<T, Task> persistFunc, CancellationToken cancellationToken,
            bool persistInitialState = false, [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0)
            where T : class, IEquatable<T>;

        /// <summary>
        /// Finalizes the persistence of the current state by the IStatePersister.
        /// </summary>
        Task FinalizePersistenceAsync();
    }

    /// Allows code (even unit tests) to wait for the next persistence to complete. Because the
    /// persistence happens on a background thread that's easy to miss if the test just polls on
    /// a timer.
    public interface IStatePersisterTestInterface : IStatePersister
    {
        // Waits for the next persist to be issued after this call.
        Task WaitForNextPersistCompletionAsync();
    }
}
