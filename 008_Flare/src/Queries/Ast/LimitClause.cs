/*
 * Holds an unsigned row limit, dumped with the invariant culture so 1000 always reads "limit
 * 1000".
 */
using System.Globalization;

namespace Flare.Queries.Ast
{
    public class LimitClause
    {
        public ulong Limit { get; }

        public LimitClause(ulong limit)
        {
            Limit = limit;
        }

        public string DumpFormat
            => "limit " + Limit.ToString(CultureInfo.InvariantCulture);
    }
}
