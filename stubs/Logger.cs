// Stand-in for the product's logging library (Google.Play.Games.Logging), which is not available here.
// Warn and Fatal write one line to standard error; Debug goes to System.Diagnostics.Debug.
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging
{
    public sealed class Logger
    {
        private readonly string _tag;

        private Logger(string tag) => _tag = tag;

        public static Logger ForTag(string tag) => new Logger(tag);

        /// <summary>A logger tagged with the name of the class that calls this.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType() => ForTag(new StackFrame(1).GetMethod()?.DeclaringType?.Name);

        public void Debug(FormattableString message) => System.Diagnostics.Debug.WriteLine(Line("D", message));

        public void Warn(params FormattableString[] parts) => Console.Error.WriteLine(Line("W", parts));

        public void Fatal(FormattableString message) => Console.Error.WriteLine(Line("F", message));

        private string Line(string level, params FormattableString[] parts) =>
            $"{level}/{_tag}: {string.Join(" ", parts.Select(FormattableString.Invariant))}";
    }
}
