namespace Seq.Storage.Events
{
    /// <summary>
    /// Why a retrieval stopped. The values line up with EventRetrievalEndCondition.
    /// </summary>
    public enum EndCondition
    {
        Indeterminate,
        Unknown = Indeterminate,
        None = Indeterminate,
        EndRange,
        MaximumScanned,
        ShortCircuit
    }
}
