/*
 * The limit clause; the count prints with invariant culture, so the text does not vary with the
 * current culture.
 */
using System.Globalization;

namespace Seq.Engine.Queries.Ast;

public class LimitClause
{
    public LimitClause(ulong limit)
    {
        Limit = limit;
    }

    public string DumpFormat => "limit " + Limit.ToString(CultureInfo.InvariantCulture);

    public ulong Limit { get; }
}
