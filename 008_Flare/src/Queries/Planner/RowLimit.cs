/*
 * Holds a row count cap plus a default flag; None caps at ulong.MaxValue and is marked
 * non-default.
 */
namespace Flare.Queries.Planner;

internal class RowLimit
{
    public static readonly RowLimit None = new RowLimit(ulong.MaxValue, false);

    public ulong Count { get; }
    public bool IsDefault { get; }

    public RowLimit(ulong count, bool isDefault)
    {
        Count = count;
        IsDefault = isDefault;
    }
}
