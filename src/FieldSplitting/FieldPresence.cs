namespace Google.Play.Games.Observables.FieldSplitting
{
    /// <summary>
    /// ContainerMissing is rejected both when splitting a field and when committing to a parent.
    /// </summary>
    internal enum FieldPresence
    {
        /// <summary>The container is present but the field is missing.</summary>
        Absent,

        /// <summary>The container is present and the field is also present.</summary>
        Present,

        /// <summary>The container is missing.</summary>
        ContainerMissing,
    }
}
