namespace Seq.Storage.Queries.Deprecated
{
    /// <summary>
    /// Cast from EndCondition, whose values it repeats, with MatchedCount for a full page.
    /// </summary>
    public enum EventRetrievalEndCondition
    {
        Indeterminate,
        EndRange,
        MaximumScanned,
        ShortCircuit,
        MatchedCount
    }
}
