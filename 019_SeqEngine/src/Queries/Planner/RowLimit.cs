/*
 * Holds a row count together with a flag that marks whether the count is the default.
 */
namespace Seq.Engine.Queries.Planner;

class RowLimit
{
    public ulong Count { get; }

    public bool IsDefault { get; }

    /// <summary>
    /// None uses the largest ulong value with the flag cleared.
    /// </summary>
    public static readonly RowLimit None = new RowLimit(ulong.MaxValue, false);

    public RowLimit(ulong count, bool isDefault)
    {
        Count = count;
        IsDefault = isDefault;
    }
}
