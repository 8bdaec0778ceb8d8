/*
 * Extension methods that turn an observable into an async enumerable of state changes. They yield
 * either every change or only the latest one after a debounce, of either the whole state or a
 * selected value. Each builds a subscription with a filter and with the caller info nested under
 * any originalCallerInfo, then calls PrepareForEnumeration with the cancellation token.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;
using Google.Hpe.Utils.Timing;

namespace Google.Play.Games.Observables
{
    public static class StandardSubscriptionMethods
    {
        /// <summary>
        /// Whole-state form: WholeStateFilter&lt;T&gt;.Instance is the filter, so the yielded value
        /// type equals the observable's type.
        /// </summary>
        public static AsyncStateChangeEnumerable<T> AllChangesAsync<T>(this IAsyncObservable<T> observable,
            CancellationToken cancellationToken = default, CallerInfo originalCallerInfo = default,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0) =>
            new AllChangesSubscription<T, T>(observable, WholeStateFilter<T>.Instance, 
                originalCallerInfo.Under(callerFilePath, callerMemberName, callerLineNumber))
                .PrepareForEnumeration(cancellationToken);

        /// <summary>
        /// The selector is wrapped in a SelectedValueFilter. That filter runs the selector on each
        /// state it is given and, when changeDetector is null, compares results with
        /// InequalityDetector&lt;TValue&gt;.Default.
        /// </summary>
        public static AsyncStateChangeEnumerable<TValue> AllChangesOfAsync<T, TValue>(this IAsyncObservable<T> observable,
            Func<T, TValue> selector, CancellationToken cancellationToken = default,
            ChangeDetector<TValue> changeDetector = null, CallerInfo originalCallerInfo = default,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0) =>
            new AllChangesSubscription<T, TValue>(observable, new SelectedValueFilter<T, TValue>(selector, changeDetector),
                originalCallerInfo.Under(callerFilePath, callerMemberName, callerLineNumber))
                .PrepareForEnumeration(cancellationToken);

        /// <summary>
        /// The debounce the LatestChanges methods use when debounceTime is null: 50 milliseconds.
        /// </summary>
        public static readonly TimeSpan DefaultDebounceTime = TimeSpan.FromMilliseconds(50);
        
        /// <summary>
        /// A null asyncTimer is passed through unchanged to LatestChangesSubscription; only
        /// debounceTime gets a default here.
        /// </summary>
        public static AsyncStateChangeEnumerable<T> LatestChangesAsync<T>(this IAsyncObservable<T> observable,
            CancellationToken cancellationToken = default, TimeSpan? debounceTime = null,
            IAsyncTimer asyncTimer = null, CallerInfo originalCallerInfo = default,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0) =>
            new LatestChangesSubscription<T, T>(observable, WholeStateFilter<T>.Instance, 
                originalCallerInfo.Under(callerFilePath, callerMemberName, callerLineNumber),
                debounceTime ?? DefaultDebounceTime, asyncTimer)
                .PrepareForEnumeration(cancellationToken);

        /// <summary>
        /// Combines the selected-value filter of AllChangesOfAsync with the debounce default of
        /// LatestChangesAsync.
        /// </summary>
        public static AsyncStateChangeEnumerable<TValue> LatestChangesOfAsync<T, TValue>(this IAsyncObservable<T> observable,
            Func<T, TValue> selector, CancellationToken cancellationToken = default,
            ChangeDetector<TValue> changeDetector = null, TimeSpan? debounceTime = null,
            IAsyncTimer asyncTimer = null, CallerInfo originalCallerInfo = default,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0) =>
            new LatestChangesSubscription<T, TValue>(observable, new SelectedValueFilter<T, TValue>(selector, changeDetector),
                originalCallerInfo.Under(callerFilePath, callerMemberName, callerLineNumber),
                debounceTime ?? DefaultDebounceTime, asyncTimer)
                .PrepareForEnumeration(cancellationToken);
    }
}
