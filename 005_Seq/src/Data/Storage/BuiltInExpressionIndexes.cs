/*
 * Builds the built-in expression indexes and recognizes stored ones. Each factory returns a new
 * ExpressionIndex with a fresh random IndexId. Each Is method matches Expression, Kind and
 * Encoding together and ignores IndexId and Description.
 */
using Seq.Engine.Indexes;

namespace Seq.Data.Storage;

public class BuiltInExpressionIndexes
{
    public static ExpressionIndex EventType() =>
        new ExpressionIndex("@EventType",
            IndexKind.Hashmap4, IndexEncoding.Murmur3);

    /// <summary>
    /// A null index does not match, and neither does one whose kind or encoding differs.
    /// </summary>
    public static bool IsEventType(ExpressionIndex index) =>
        index is
        {
            Expression: "@EventType",
            Kind: IndexKind.Hashmap4,
            Encoding: IndexEncoding.Murmur3
        };

    public static ExpressionIndex TraceId() => new ExpressionIndex(
        "@TraceId",
        IndexKind.Hashmap4, IndexEncoding.NZHex32Murmur3);

    public static bool IsTraceId(ExpressionIndex index) =>
        index is
        {
            Expression: "@TraceId",
            Kind: IndexKind.Hashmap4,
            Encoding: IndexEncoding.NZHex32Murmur3
        };

    public static ExpressionIndex SpanLinks() => new ExpressionIndex(
        "FilterMap(@SpanLinks, |l| l.traceid)", IndexKind.Hashmap4,
        IndexEncoding.NZHex32Murmur3Members);

    public static bool IsSpanLinks(ExpressionIndex index) =>
        index is
        {
            Expression: "FilterMap(@SpanLinks, |l| l.traceid)",
            Kind: IndexKind.Hashmap4,
            Encoding: IndexEncoding.NZHex32Murmur3Members
        };

    /// <summary>
    /// True only for the TraceId and SpanLinks indexes; the EventType index is not counted.
    /// </summary>
    public static bool IsPerformanceCritical(ExpressionIndex index) => IsTraceId(index) || IsSpanLinks(index);
}
