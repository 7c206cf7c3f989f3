/*
 * Holds an unsigned row count for a limit clause; for example, 10 renders as limit 10.
 */
namespace Seq.Storage.Queries.Parser
{
    class LimitClause
    {
        public ulong Limit { get; }

        public LimitClause(ulong limit)
        {
            Limit = limit;
        }

        public override string ToString()
        {
            return "limit " + Limit;
        }
    }
}
