/*
 * Shared string constants that name span and operation properties used as keys.
 */
namespace Seq.Util.Serilog;

public static class SeqActivityProperties
{
    public const string SpanStartTimestamp = "SpanStartTimestamp";
    /// <summary>
    /// The string value differs from the constant's own name.
    /// </summary>
    public const string SpanParentId = "ParentSpanId";
    public const string SpanStatus = "SpanStatus";
    public const string Operation = "Operation";
}
