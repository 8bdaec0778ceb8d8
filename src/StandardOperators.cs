/*
 * Extension operators that derive a new observable from one or more source observables by mapping
 * or combining their values. Each method checks its arguments for null, then passes them with the
 * caller's file, member and line to a factory on CombiningObservable<T>.
 */
using System;
using System.Runtime.CompilerServices;
using Google.Hpe.Utils;

namespace Google.Play.Games.Observables
{
    public static class StandardOperators
    {
        /// <summary>
        /// Map passes each source state through mapFunc. skipEquals is forwarded unchanged, and
        /// CombiningObservable decides what it does. The caller attributes are filled in at the
        /// user's call site, so the recorded caller info points there rather than into this class.
        /// </summary>
        public static IAsyncObservable<TOutput> Map<TInput, TOutput>(this IAsyncObservable<TInput> observable,
            Func<TInput, TOutput> mapFunc, bool skipEquals = false, [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0) =>
            CombiningObservable<TOutput>.Map(Require.NotNull(observable), Require.NotNull(mapFunc), skipEquals,
                callerFilePath, callerMemberName, callerLineNumber);

        /// <summary>
        /// Combine overloads exist here for two, three, six and twelve sources. The combining
        /// function receives one argument per source, in the same order the observables are passed.
        /// </summary>
        public static IAsyncObservable<T> Combine<T1, T2, T>(this IAsyncObservable<T1> observable1,
            IAsyncObservable<T2> observable2, Func<T1, T2, T> combiningFunc, bool skipEquals = false,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0) => CombiningObservable<T>.Combine(Require.NotNull(observable1),
            Require.NotNull(observable2), Require.NotNull(combiningFunc), skipEquals,
            callerFilePath, callerMemberName, callerLineNumber);

        /// <summary>
        /// Three-source form. A null source or a null combiningFunc fails in Require.NotNull before
        /// any CombiningObservable is created.
        /// </summary>
        public static IAsyncObservable<T> Combine<T1, T2, T3, T>(this IAsyncObservable<T1> observable1,
            IAsyncObservable<T2> observable2, IAsyncObservable<T3> observable3, Func<T1, T2, T3, T> combiningFunc,
            bool skipEquals = false, [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0) =>
            CombiningObservable<T>.Combine(Require.NotNull(observable1), Require.NotNull(observable2),
                Require.NotNull(observable3), Require.NotNull(combiningFunc), skipEquals,
                callerFilePath, callerMemberName, callerLineNumber);

        /// <summary>
        /// Six-source form. T1 to T6 pair with observable1 to observable6, so the parameters of
        /// combiningFunc must follow the same order.
        /// </summary>
        public static IAsyncObservable<T> Combine<T1, T2, T3, T4, T5, T6, T>(this IAsyncObservable<T1> observable1,
            IAsyncObservable<T2> observable2, IAsyncObservable<T3> observable3, IAsyncObservable<T4> observable4,
            IAsyncObservable<T5> observable5, IAsyncObservable<T6> observable6, Func<T1, T2, T3, T4, T5, T6, T> combiningFunc,
            bool skipEquals = false, [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0) =>
            CombiningObservable<T>.Combine(Require.NotNull(observable1), Require.NotNull(observable2),
                Require.NotNull(observable3), Require.NotNull(observable4), Require.NotNull(observable5),
                Require.NotNull(observable6), Require.NotNull(combiningFunc), skipEquals,
                callerFilePath, callerMemberName, callerLineNumber);

        /// <summary>
        /// Twelve-source form. For source counts these overloads do not cover, Combine calls can be
        /// nested; for example, two three-source results can be joined with the two-source form.
        /// </summary>
        public static IAsyncObservable<T> Combine<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T>(
            this IAsyncObservable<T1> observable1, IAsyncObservable<T2> observable2, IAsyncObservable<T3> observable3,
            IAsyncObservable<T4> observable4, IAsyncObservable<T5> observable5, IAsyncObservable<T6> observable6,
            IAsyncObservable<T7> observable7, IAsyncObservable<T8> observable8, IAsyncObservable<T9> observable9,
            IAsyncObservable<T10> observable10, IAsyncObservable<T11> observable11, IAsyncObservable<T12> observable12,
            Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T> combiningFunc, bool skipEquals = false,
            [CallerFilePath] string callerFilePath = null, [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0) => CombiningObservable<T>.Combine(
            Require.NotNull(observable1), Require.NotNull(observable2), Require.NotNull(observable3),
            Require.NotNull(observable4), Require.NotNull(observable5), Require.NotNull(observable6),
            Require.NotNull(observable7), Require.NotNull(observable8), Require.NotNull(observable9),
            Require.NotNull(observable10), Require.NotNull(observable11), Require.NotNull(observable12),
            Require.NotNull(combiningFunc), skipEquals, callerFilePath, callerMemberName, callerLineNumber);
    }
}
