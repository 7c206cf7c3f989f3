/*
 * Holds an unsigned row limit and prints it as "limit" followed by the number.
 */
namespace Flare.Queries.Parser
{
    internal class LimitClause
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
