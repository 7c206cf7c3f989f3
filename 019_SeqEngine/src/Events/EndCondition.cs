namespace Seq.Engine.Events;

/// <summary>
/// The condition under which a scan would end, from among those that
/// the caller has specified as acceptable.
/// </summary>
public enum EndCondition
{
    /// <summary>
    /// No end-condition has been reached.
    /// </summary>
    None,
    
    /// <summary>
    /// The scan has reached an upper or lower range bound.
    /// </summary>
    EndRange,

    /// <summary>
    /// The scan has ended due to short-circuiting in a token set.
    /// </summary>
    ShortCircuit,

    /// <summary>
    /// The scan has reached a required maximum event count,
    /// or a short-circuit maximum scan threshold.
    /// </summary>
    MaximumScanned,

    /// <summary>
    /// The scan ran out of time after finding results, so they may be incomplete.
    /// </summary>
    TruncatedDueToTimeout,

    /// <summary>
    /// The scan ran out of time before finding any result.
    /// </summary>
    ScannedTooLongWithoutResults,
}
