namespace Google.Play.Games.Observables
{
    /// <summary>
    /// Represents a change from <see cref="Previous"/> value to <see cref="Current"/> value. Convertible to its
    /// <see cref="Current"/> value <see cref="TValue"/> as a convenience conversion.
    /// </summary>
    /// <typeparam name="TValue">the Type whose previous and current values are captured</typeparam>
    public readonly struct StateChange<TValue>
    {
        public TValue Previous { get; }
        public TValue Current { get; }

        internal StateChange(TValue previous, TValue current)
        {
            Previous = previous;
            Current = current;
        }

        /// <summary>
        /// The order matches the constructor: previous first, then current.
        /// </summary>
        public void Deconstruct(out TValue previous, out TValue current) =>
            (previous, current) = (Previous, Current);

        /// <summary>
        /// Lets a change be used wherever its current value is expected; Previous is dropped.
        /// </summary>
        public static implicit operator TValue(StateChange<TValue> stateChange) => stateChange.Current;
    }
}
