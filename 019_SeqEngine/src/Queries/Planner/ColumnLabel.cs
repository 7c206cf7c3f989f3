/*
 * Derives display text for query columns from their expressions. A description can always be
 * produced, cut to at most 64 characters, while a default label is produced only for property
 * references.
 */
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Formatting;

namespace Seq.Engine.Queries.Planner;

static class ColumnLabel
{
    private const int MaxDefaultLabel = 64;

    const string TruncatedSuffix = "...";

    public static string GetDefaultDescription(SeqExpression expression)
    {
        var formattedExpression = SeqExpressionFormatter.Format(expression, false, StorageSchema.None);
        if (formattedExpression.Length <= MaxDefaultLabel)
            return formattedExpression;

        // Keeps the first 61 characters and appends the three-character suffix, so a 100-character
        // expression yields exactly 64 characters.
        return string.Concat(formattedExpression.AsSpan(0, MaxDefaultLabel - TruncatedSuffix.Length), TruncatedSuffix.AsSpan());
    }

    public static string? TryGetDefaultLabel(SeqExpression expression)
    {
        // Mitigates the somewhat unexpected effect of both of these giving a label of C:
        //  SELECT C FROM Seq
        //  SELECT Contextual.C FROM Seq
        if (expression is SeqPropertyExpression { PropertyName: var propertyName } property &&
            (property.IsBuiltIn || QueryLanguage.IsValidPropertyName(propertyName)))
            return SeqExpressionFormatter.Format(property, false, StorageSchema.None);

        // Any other expression gets no default label. A non-built-in property also gets none if
        // its name is a keyword, starts with a digit, or holds characters other than letters,
        // digits and underscores.
        return null;
    }

    public static string? TryGetAlias(IAliasDefinition aliasDefinition)
    {
        // Discards the aliased expression and returns only the alias, or null when the definition
        // has none.
        return aliasDefinition.TryGetAlias(out var alias, out _) ? alias : null;
    }
}
