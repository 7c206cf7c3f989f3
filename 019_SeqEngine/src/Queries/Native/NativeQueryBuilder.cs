/*
 * Shared helpers that let concrete builders render a native query from lists of preformatted
 * fragments. Each subclass overrides ToString to put its own clauses together. The helpers write
 * into a StringBuilder that the caller owns. They add a separating space only when something has
 * already been written, so clauses can be appended one after another without a leading or doubled
 * space.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Seq.Engine.Queries.Native;
public abstract class NativeQueryBuilder
{
    protected static void AppendCommaDelimitedClause(StringBuilder result, string clause, IList<string> elements, bool allowEmpty = false)
    {
        // An empty list drops the whole clause, keyword included, unless allowEmpty is set; in
        // that case only the bare keyword is written, as in a select with no columns.
        if (elements.Count == 0 && !allowEmpty)
            return;

        if (result.Length != 0)
            result.Append(' ');

        result.Append(clause);

        if (elements.Count != 0)
        {
            result.Append(' ');
            AppendCommaDelimitedElements(result, elements);
        }
    }

    protected static void AppendCommaDelimitedElements(StringBuilder result, IEnumerable<string> elements)
    {
        var isFirst = true;

        foreach (var column in elements)
        {
            if (!isFirst) result.Append(", ");
            else isFirst = false;
            result.Append(column);
        }
    }

    protected static void AppendConditionClause(StringBuilder result, string clause, IList<string> predicates)
    {
        // With no predicates nothing is written, not even the keyword, and the conjunction call
        // below then appends nothing either.
        if (predicates.Any())
        {
            if (result.Length != 0)
                result.Append(' ');
            result.Append($"{clause} ");
        }
        
        AppendConjunction(result, predicates);
    }

    protected static void AppendConjunction(StringBuilder result, ICollection<string> predicates)
    {
        var isFirst = true;

        foreach (var predicate in predicates)
        {
            // A single predicate is written bare; with two or more, each is parenthesised and they
            // are joined, so [a, b] becomes (a) and (b).
            if (predicates.Count > 1)
            {
                if (isFirst)
                    result.Append('(');
                else
                    result.Append(") and (");

                isFirst = false;
            }

            result.Append(predicate);
        }

        if (predicates.Count > 1)
            result.Append(')');
    }

    public abstract override string ToString();
}
