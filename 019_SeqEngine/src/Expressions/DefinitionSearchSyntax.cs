using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;

namespace Seq.Engine.Expressions;

public static class DefinitionSearchSyntax
{
    /// <summary>
    /// Modifies a metric definition's expression to another filter expression that's useful for searching.
    /// </summary>
    /// <remarks>
    /// Pure free text clauses are removed from the expression, and the remaining clauses are combined with `and`.
    ///
    /// Definition expressions may not contain free text clauses that are combined with other clauses except by `and`
    /// - e.g. `StatusCode=200 or "label server"` is wrong. In this case, an error is returned.
    /// </remarks>
    public static bool ToFreeFilter(SeqExpression expression, out string? freeFilter, [NotNullWhen(false)] out string? error)
    {
        // Rewritten first, so that the clause analysis below sees text arguments in one standard
        // form.
        expression = SeqExpressionTextExpressionArgumentTransformer.Rewrite(expression);

        var clauses = new List<SeqExpression>();
        foreach (var conjunctClause in SplitConjunction(expression))
        {
            SeqExpressionTextSearchCharacteristics.Analyze(conjunctClause, out var startsWithFreeText, out var hasNonFreeTextClause);
            if (startsWithFreeText)
            {
                if (!hasNonFreeTextClause)
                    continue; // It's a pure free text clause.

                freeFilter = null;
                error = "In metric definition searches, free text expressions (in double quotes) cannot be combined " +
                        "with non-free text clauses except by using `and`.";
                return false;
            }

            clauses.Add(conjunctClause);
        }

        // When every clause was free text, or none was left, freeFilter is null and the call still
        // succeeds.
        if (clauses.Count == 0)
        {
            freeFilter = null;
        }
        else
        {
            var result = Combine(clauses);
            freeFilter = SeqExpressionFormatter.Format(result, false, StorageSchema.None);
        }

        error = null;
        return true;
    }

    static SeqExpression Combine(List<SeqExpression> clauses)
    {
        if (clauses.Count == 1)
            return clauses[0]; // Base case.

        // Splitting in half keeps the depth of the And tree logarithmic. For example, five clauses
        // split 2 and 3, which gives a depth of three.
        var split = clauses.Count / 2;

        // Stay balanced!
        return new SeqCallExpression(
            ignoreCase: false,
            "And",
            Combine(clauses[..split]),
            Combine(clauses[split..]));
    }

    static IEnumerable<SeqExpression> SplitConjunction(SeqExpression expression)
    {
        // Only case-sensitive two-operand And calls are flattened; any other node is treated as a
        // single clause.
        if (expression is SeqCallExpression { IgnoreCase: false, OperatorName: "And", Operands: [var lhs, var rhs] })
        {
            foreach (var disjunctClause in SplitConjunction(lhs))
                yield return disjunctClause;
            foreach (var disjunctClause in SplitConjunction(rhs))
                yield return disjunctClause;
        }
        else
        {
            yield return expression;
        }
    }
}
