/*
 * Checks the parser for signal link text: a comma means intersect, a tilde means union, and
 * parentheses group. The parsed expression writes back to the same text.
 */
using Seq.Data.Signals.Expressions;
using Seq.Features.Signals;

namespace Seq.Tests.Features;

public class SignalExpressionParserTests
{
    [Fact]
    public void LinkTextReadsBackToTheExpressionItWasWrittenFrom()
    {
        // Inside the group, signal-2~signal-3,signal-4 parses as signal-2 union (signal-3
        // intersect signal-4), so the comma binds tighter than the tilde.
        var expression = SignalExpressionParser.ParseExpression("signal-1,(signal-2~signal-3,signal-4)");

        Assert.Equal(
            new BinarySignalExpression(SignalExpressionOperator.Intersect,
                new ConcreteSignalExpression("signal-1"),
                new BinarySignalExpression(SignalExpressionOperator.Union,
                    new ConcreteSignalExpression("signal-2"),
                    new BinarySignalExpression(SignalExpressionOperator.Intersect,
                        new ConcreteSignalExpression("signal-3"),
                        new ConcreteSignalExpression("signal-4")))),
            expression);
        Assert.Equal("signal-1,(signal-2~signal-3,signal-4)", expression.ToUriParameterValue());
    }

    [Fact]
    public void AnUnclosedGroupIsRejected()
    {
        // A missing closing parenthesis throws ArgumentException instead of yielding a partial
        // expression.
        Assert.Throws<ArgumentException>(() => SignalExpressionParser.ParseExpression("(signal-1~signal-2"));
    }
}
