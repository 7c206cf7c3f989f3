/*
 * Renders a select statement from mutable lists of preformatted fragments, in the fixed clause
 * order select, from, where, group by, having, order by, limit, then for directives. An empty list
 * drops its clause, except the select list, so a builder with no columns still starts with select.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Seq.Engine.Queries.Native;
public class NativeQuerySelectBuilder : NativeQueryBuilder
{
    public bool Distinct { get; set; }
    public List<string> Columns { get; } = new List<string>();
    public List<string> From { get; } = new List<string>();
    public List<string> WhereConditions { get; } = new List<string>();
    public List<string> Groupings { get; } = new List<string>();
    public List<string> HavingConditions { get; } = new List<string>();
    public List<string> Orderings { get; } = new List<string>();
    public ulong? Limit { get; set; }
    public List<string> Directives { get; } = new List<string>();

    public override string ToString()
    {
        var result = new StringBuilder(100);

        AppendCommaDelimitedClause(result, Distinct ? "select distinct" : "select", Columns, allowEmpty: true);

        // From entries are joined with spaces, not commas, so a storage object followed by a
        // lateral entry renders as from stream lateral followed by the lateral expression.
        if (From.Any())
            result.Append($" from {string.Join(" ", From)}");

        // Two or more where or having conditions are each parenthesised and joined by and.
        AppendConditionClause(result, "where", WhereConditions);
        AppendCommaDelimitedClause(result, "group by", Groupings);
        AppendConditionClause(result, "having", HavingConditions);
        AppendCommaDelimitedClause(result, "order by", Orderings);

        if (Limit.HasValue)
        {
            // The limit is written in the invariant culture and placed before the directives.
            result.Append($" limit {Limit.Value.ToString(CultureInfo.InvariantCulture)}");
        }

        AppendCommaDelimitedClause(result, "for", Directives);

        return result.ToString();
    }
}
