/*
 * Reports how a retrieval ended and the key it last read, alongside the events found. SearchResult
 * can be deconstructed into events and statistics.
 */
using Flare;
using Seq.Engine.Structured;

namespace Seq.Engine.Events;

public class RetrievalStatistics
{
    Key? _lastReadKey;

    public EndCondition EndCondition { get; set; }

    public Key? LastReadKey
    {
        get => _lastReadKey;
        set => _lastReadKey = value;
    }
}

public class SearchResult(StructuredEvent[] events, RetrievalStatistics statistics)
{
    public StructuredEvent[] Events { get; } = events;
    public RetrievalStatistics Statistics { get; } = statistics;

    public void Deconstruct(out StructuredEvent[] events, out RetrievalStatistics statistics)
    {
        events = Events;
        statistics = Statistics;
    }
}
