namespace Flare.Queries.Deprecated;

/// <summary>
/// Why a retrieval ended. The values match <see cref="Events.EndCondition"/>, which is cast to
/// this type, with <see cref="MatchedCount"/> added for a retrieval that filled its page.
/// </summary>
public enum EventRetrievalEndCondition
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
    Timeout_MatchHit,
    MatchedCount
}
