/*
 * Renders a delete statement: the delete keyword, then a from clause if the target name is
 * non-empty, then any where predicates joined by and, then directives after for.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Seq.Engine.Queries.Native;
public class NativeQueryDeleteBuilder(string from) : NativeQueryBuilder
{
    public string From { get; } = from;
    public List<string> WhereConditions { get; } = [];
    public List<string> Directives { get; } = [];

    public override string ToString()
    {
        var result = new StringBuilder(100);

        result.Append("delete");

        if (From.Any())
            result.Append($" from {From}");

        AppendConditionClause(result, "where", WhereConditions);
        AppendCommaDelimitedClause(result, "for", Directives);

        return result.ToString();
    }
}
