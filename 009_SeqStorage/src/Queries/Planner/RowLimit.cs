/*
 * Holds a cap on rows and whether it was a default rather than requested; None uses
 * ulong.MaxValue.
 */
namespace Seq.Storage.Queries.Planner
{
    class RowLimit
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

}
