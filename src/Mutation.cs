using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;
using Google.Play.Games.Logging;
using Google.Protobuf;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// Represents a mutation (with the scope of `using`) on a <see cref="MutableProtoObservable{T}"/>. The mutation
    /// can be committed (by default) or cancelled via <see cref="SetShouldCommit"/>.
    /// </summary>
    public ref struct Mutation
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private Lock _lock;
        private readonly CallerInfo _originalCallerInfo;
        /// <summary>
        /// This is atomic so that a second Dispose finds null and only warns. It never commits
        /// twice or releases the lock twice.
        /// </summary>
        private AtomicReference<ICommitter> _committer;

        private Mutation(Lock @lock, CallerInfo originalCallerInfo, ICommitter committer)
        {
            _lock = @lock;
            _originalCallerInfo = originalCallerInfo;
            _committer = new AtomicReference<ICommitter> {Value = committer};
        }

        /// <param name="startPublishing">
        /// if true, publishing will be started if not already [useful for some lazy-publishing use cases]
        /// </param>
        internal static Mutation On<T>(MutableProtoObservable<T> observable, T state, Lock @lock,
            CallerInfo originalCallerInfo, bool startPublishing) where T : class, IDeepCloneable<T> =>
            new Mutation(@lock, originalCallerInfo, new Committer<T>(observable, state, startPublishing));

        /// <summary>
        /// By default, the state mutation will be committed to the observable when this Mutation scope ends.
        /// Calling this with false prevents the state mutation from being applied.
        /// </summary>
        public void SetShouldCommit(bool shouldCommit) => _committer.Value?.SetShouldCommit(shouldCommit);

        public void Dispose()
        {
            // Swapping in null makes exactly one Dispose call the one that commits and unlocks.
            var committer = _committer.GetAndSet(null);
            if (committer == null)
            {
                _log.Warn($"Detected extra Mutation.Dispose() call at {_originalCallerInfo}!");
                return;
            }

            // The commit happens before the lock is released, so no other holder of SyncRoot can
            // run between the edit and its publication.
            committer.MaybeCommitLocked(_originalCallerInfo);
            _lock.Dispose();
        }

        private sealed class Committer<T> : ICommitter where T : class, IDeepCloneable<T>
        {
            private readonly MutableProtoObservable<T> _observable;
            private readonly T _state;
            private readonly bool _startPublishing;

            private bool _shouldCommit;

            internal Committer(MutableProtoObservable<T> observable, T state, bool startPublishing)
            {
                _observable = observable;
                _state = state;
                // Committing is the default; only an explicit SetShouldCommit(false) cancels the
                // mutation.
                _shouldCommit = true;
                _startPublishing = startPublishing;
            }

            public void SetShouldCommit(bool shouldCommit) => _shouldCommit = shouldCommit;

            public void MaybeCommitLocked(CallerInfo originalCallerInfo) =>
                _observable.MaybeCommitForMutationLocked(_shouldCommit, _state, originalCallerInfo, _startPublishing);
        }

        private interface ICommitter
        {
            void SetShouldCommit(bool shouldCommit);

            void MaybeCommitLocked(CallerInfo originalCallerInfo);
        }
    }
}
