using System.Collections.Generic;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// The default change detector: a value has changed when it is not equal to the previous one.
    /// </summary>
    public static class InequalityDetector<T>
    {
        public static readonly ChangeDetector<T> Default =
            (previous, current) => !EqualityComparer<T>.Default.Equals(previous, current);
    }
}
