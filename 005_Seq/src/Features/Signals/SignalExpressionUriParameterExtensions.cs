/*
 * Turns a signal expression tree into URI parameter text by recursion: a concrete signal yields
 * its id, and a binary expression renders both sides first and then joins them.
 */
using System;
using Seq.Data.Signals.Expressions;

namespace Seq.Features.Signals;

/// <summary>
/// Renders a signal expression as link text: "Intersect" joins with commas, any other operator joins with
/// "~" inside parentheses.
/// </summary>
internal static class SignalExpressionUriParameterExtensions
{
    public static string ToUriParameterValue(this SignalExpression signalExpression)
    {
        if (signalExpression == null) throw new ArgumentNullException(nameof(signalExpression));

        switch (signalExpression)
        {
            case ConcreteSignalExpression concreteExpression:
                return concreteExpression.SignalId;
            case BinarySignalExpression binaryExpression:
                var leftValue = binaryExpression.Left.ToUriParameterValue();
                var rightValue = binaryExpression.Right.ToUriParameterValue();

                if (binaryExpression.Operator == SignalExpressionOperator.Intersect)
                {
                    return $"{leftValue},{rightValue}";
                }

                // Stripping a child's outer parentheses flattens nesting: left (a~b) and right c
                // give (a~b~c) rather than ((a~b)~c).
                leftValue = leftValue.Trim('(', ')');
                rightValue = rightValue.Trim('(', ')');

                return $"({leftValue}~{rightValue})";
            default:
                // Only concrete and binary expressions are handled; any other subtype is rejected.
                throw new ArgumentException($"Unexpected signal expression type `{signalExpression.GetType()}`.", nameof(signalExpression));
        }
    }
}
