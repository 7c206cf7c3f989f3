/*
 * Data source kind: Stream or Series.
 */
namespace Seq.Data.Shared;

public enum DataSource
{
    Stream,
    Series
}
