/*
 * Holds per-column plan settings, here only an optional, settable bucket error parameter.
 */
namespace Seq.Engine.Queries.Planner;

public class ColumnMetadata
{
    public decimal? BucketErrorParameter { get; set; }
}
