// Stand-in for the maker's utility library (Google.Hpe.Utils), which is not available here.
// Only the members that the Observables library calls are written.
using System;
using System.Linq;
using System.Threading;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A held monitor on a sync root. Dispose exits the monitor once; a second Dispose does nothing.
    /// </summary>
    public sealed class Lock : IDisposable
    {
        private readonly object _syncRoot;
        private int _held = 1;

        private Lock(object syncRoot) => _syncRoot = syncRoot;

        /// <summary>Enters the monitor of syncRoot; callerInfo names the taker for diagnostics.</summary>
        public static Lock On(object syncRoot, CallerInfo callerInfo = default)
        {
            Monitor.Enter(syncRoot);
            return new Lock(syncRoot);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _held, 0) == 1)
                Monitor.Exit(_syncRoot);
        }

        /// <summary>A call site: file, member and line.</summary>
        public readonly struct CallerInfo
        {
            public string FilePath { get; }
            public string MemberName { get; }
            public int LineNumber { get; }

            public CallerInfo(string filePath, string memberName, int lineNumber)
            {
                FilePath = filePath;
                MemberName = memberName;
                LineNumber = lineNumber;
            }

            public bool IsSet => FilePath != null || MemberName != null || LineNumber != 0;

            public static implicit operator CallerInfo((string, string, int) callSite) =>
                new CallerInfo(callSite.Item1, callSite.Item2, callSite.Item3);

            /// <summary>Keeps the original caller when there is one, else takes the given call site.</summary>
            public CallerInfo Under(string filePath, string memberName, int lineNumber) =>
                IsSet ? this : new CallerInfo(filePath, memberName, lineNumber);

            public override string ToString() =>
                IsSet ? $"{System.IO.Path.GetFileName(FilePath)}:{LineNumber}({MemberName})" : "<unknown caller>";
        }
    }

    /// <summary>Argument checks: they throw ArgumentException and its subclasses.</summary>
    public static class Require
    {
        public static T NotNull<T>(T value, string message = null) =>
            value is null ? throw new ArgumentNullException(nameof(value), message) : value;

        public static void True(bool condition, string message)
        {
            if (!condition) throw new ArgumentException(message);
        }

        public static void False(bool condition, string message) => True(!condition, message);
    }

    /// <summary>State checks: they throw InvalidOperationException.</summary>
    public static class Check
    {
        public static void True(bool condition, string message = null)
        {
            if (!condition) throw new InvalidOperationException(message ?? "Check failed");
        }

        public static T NotNull<T>(T value)
        {
            True(value is not null, "Unexpected null");
            return value;
        }
    }

    /// <summary>An int updated atomically; usable as a field without construction.</summary>
    public struct AtomicInteger
    {
        private int _value;

        public int Value => Volatile.Read(ref _value);

        public bool CompareAndSet(int expected, int update) =>
            Interlocked.CompareExchange(ref _value, update, expected) == expected;

        public int GetAndSet(int update) => Interlocked.Exchange(ref _value, update);

        public int IncrementAndGet() => Interlocked.Increment(ref _value);

        public int DecrementAndGet() => Interlocked.Decrement(ref _value);
    }

    /// <summary>A reference updated atomically; usable as a field without construction.</summary>
    public struct AtomicReference<T> where T : class
    {
        private T _value;

        public T Value
        {
            get => Volatile.Read(ref _value);
            set => Volatile.Write(ref _value, value);
        }

        public T GetAndSet(T update) => Interlocked.Exchange(ref _value, update);
    }

    public static class SpinWaitUtil
    {
        public delegate bool RefCondition<T>(ref T state);

        /// <summary>Spins until the condition, given the state by reference, returns true.</summary>
        public static void SpinUntil<T>(ref T state, RefCondition<T> condition)
        {
            var spinWait = new SpinWait();
            while (!condition(ref state))
                spinWait.SpinOnce();
        }
    }

    public static class Namer
    {
        /// <summary>A readable type name, such as Dictionary&lt;String,Int32&gt;.</summary>
        public static string Name<T>() => Name(typeof(T));

        private static string Name(Type type) => !type.IsGenericType ? type.Name :
            $"{type.Name.Substring(0, type.Name.IndexOf('`'))}<{string.Join(",", type.GetGenericArguments().Select(Name))}>";
    }

    public static class Fatality
    {
        /// <summary>Returns the exception to throw for an unrecoverable programming error.</summary>
        public static Exception Finish(string message) => new InvalidOperationException(message);
    }
}
