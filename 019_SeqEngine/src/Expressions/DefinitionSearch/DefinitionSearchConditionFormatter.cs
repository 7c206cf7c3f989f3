using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Native;

namespace Seq.Engine.Expressions.DefinitionSearch;

/// <summary>
/// Turns a metric definition search into a native condition over the series schema, where free
/// text matches definition names and descriptions.
/// </summary>
static class DefinitionSearchConditionFormatter
{
    public static string FormatDefinitionSearchCondition(SeqExpression filter)
    {
        return SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression(FilterPlanner.Plan(filter, StorageSchema.Series).Expression);
    }
}
