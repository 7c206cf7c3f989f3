namespace Flare.Events
{
    /// <summary>
    /// Why a scan ended; the storage engines each report from their own subset of these.
    /// </summary>
    public enum EndCondition
    {
        NotSet,
        Unknown,
        NotComplete,
        EndRange,
        EndOfStream,
        MaximumRangeReached,
        MaximumScanned,
        MaximumEventsScanned,
        ScanLimitReached,
        ShortCircuit,
        ShortCircuited,
        Timeout,
        Timeout_MatchHit
    }
}
