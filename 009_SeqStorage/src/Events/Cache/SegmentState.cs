namespace Seq.Storage.Events.Cache
{
    /// <summary>
    /// Cold segments hold nothing, Warming ones are loading, Hot ones hold their events.
    /// </summary>
    enum SegmentState
    {
        Cold,
        Warming,
        Hot
    }
}
