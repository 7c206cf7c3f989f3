/*
 * Rewrites only variables named '$' followed by text that parses as an unsigned 32-bit hex number,
 * and passes every other variable to the base transformer.
 */
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using System.Globalization;

namespace Seq.Engine.Migration.EventTypeExpressions;

/// <summary>
/// Rewrites event type expressions of the form <c>$abc123</c> into <c>EventType == 0xabc123</c>.
/// </summary>
internal class SeqExpressionLegacyEventTypeExpressionTransformer : SeqExpressionIdentityTransformer
{
    protected override SeqExpression Transform(SeqVariableExpression variable)
    {
        // Example: $1F parses as 31 and becomes Equal(EventType, 31). A bare $, $xyz, or a value
        // above FFFFFFFF falls through unchanged.
        if (variable.VariableName.Length < 2 || !variable.VariableName.StartsWith('$') ||
            !uint.TryParse(variable.VariableName.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var eventTypeValue))
            return base.Transform(variable);

        return new SeqCallExpression(false, "Equal", [
            new SeqPropertyExpression("EventType", isBuiltIn: true),
            new SeqConstantExpression((decimal)eventTypeValue)
        ]);
    }
}
