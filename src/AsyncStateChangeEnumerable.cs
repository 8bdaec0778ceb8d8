using System.Runtime.CompilerServices;
using System.Threading;

namespace Google.Play.Games.Observables {
    /// <summary>
    /// Pattern-based async stream: await foreach binds to GetAsyncEnumerator, MoveNextAsync,
    /// Current and DisposeAsync by name, so no interface is needed and the struct enumerator is not
    /// boxed.
    /// </summary>
    public readonly struct AsyncStateChangeEnumerable<TValue> {
        private readonly ISubscriptionEnumerableView<TValue> _subscription;
        /// <summary>
        /// Defaults to true, so awaits resume on the captured SynchronizationContext unless
        /// ConfigureAwait(false) is chained.
        /// </summary>
        private readonly bool _continueOnCapturedContext;

        internal AsyncStateChangeEnumerable(
            ISubscriptionEnumerableView<TValue> subscription,
            bool continueOnCapturedContext = true) {
            _subscription = subscription;
            _continueOnCapturedContext = continueOnCapturedContext;
        }

        /// <summary>
        /// Sets the <see cref="CancellationToken"/> this <see cref="Subscription{TValue}"/> will
        /// watch for cancellation requests.
        /// <br/>
        /// A <see cref="Subscription{TValue}"/> may only be subscribed to one
        /// observable at a time. Once the subscription
        /// has a cancellation token, you cannot change it.
        /// <br/>
        /// A <see cref="Subscription{TValue}"/> will not actually clean up and be ready to
        /// subscribe again until:
        ///   <list>
        ///   <item>The current state change callback has returned; and</item>
        ///   <item>Either the subscription was disposed, or the cancellation token was cancelled and the
        ///   subscription try to process another state change.</item>
        ///   </list>
        /// </summary>
        /// <returns>This object.</returns>
        public AsyncStateChangeEnumerable<TValue> WithCancellation(
            CancellationToken cancellationToken) {
            // This writes to the shared subscription rather than to this struct, so it takes
            // effect even if the returned copy is discarded.
            _subscription.SetCancellationToken(cancellationToken);
            return this;
        }

        /// <summary>
        /// Configures whether continuations after awaits resume on the captured <see cref="SynchronizationContext"/>.
        /// </summary>
        public AsyncStateChangeEnumerable<TValue> ConfigureAwait(
            bool continueOnCapturedContext) {
            // The flag lives in this readonly struct, so a new copy is returned; calling
            // ConfigureAwait without using its result has no effect.
            return new AsyncStateChangeEnumerable<TValue>(_subscription, continueOnCapturedContext);
        }

        /// <summary>
        /// Sets the <see cref="string"/> value <see cref="Subscription{TValue}"/> will use when
        /// logging messages.
        /// </summary>
        /// <param name="subscriptionName">
        /// The <see cref="string"/> value <see cref="Subscription{TValue}"/> will use when
        /// logging messages.
        /// </param>
        /// <returns>
        /// This object.
        /// </returns>
        public AsyncStateChangeEnumerable<TValue> SetLoggingName(
            string subscriptionName) {
            // Like WithCancellation, this mutates the shared subscription; the returned copy is
            // only for chaining.
            _subscription.SetLoggingName(subscriptionName);
            return this;
        }

        public Enumerator GetAsyncEnumerator() {
            // Captures the flag at this point, so a ConfigureAwait call made after enumeration
            // starts does not reach this enumerator.
            return new Enumerator(_subscription, _continueOnCapturedContext);
        }

        public readonly struct Enumerator {
            private readonly ISubscriptionEnumerableView<TValue> _subscription;
            private readonly bool _continueOnCapturedContext;

            internal Enumerator(
                ISubscriptionEnumerableView<TValue> subscription,
                bool continueOnCapturedContext) {
                _subscription = subscription;
                _continueOnCapturedContext = continueOnCapturedContext;
            }

            /// <summary>
            /// Reads straight from the subscription, so it reflects whatever the last completed
            /// MoveNextAsync stored there.
            /// </summary>
            public StateChange<TValue> Current => _subscription.Current;

            public ConfiguredValueTaskAwaitable<bool> MoveNextAsync() {
                // Applies the chosen context setting to every step of the enumeration, not just
                // the first await.
                return _subscription.MoveNextAsync().ConfigureAwait(_continueOnCapturedContext);
            }

            public ConfiguredValueTaskAwaitable DisposeAsync() {
                // Disposal is forwarded to the subscription itself, which, per the
                // WithCancellation remarks, is one of the conditions for it to clean up and be
                // subscribable again.
                return _subscription.DisposeAsync().ConfigureAwait(_continueOnCapturedContext);
            }
        }

    }
}
