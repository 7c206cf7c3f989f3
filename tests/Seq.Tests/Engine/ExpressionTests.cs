/*
 * Tests user filter expressions: strict parsing and normalizing through UserExpressionSyntax,
 * operator precedence and the ci modifier in the parsed tree, rewriting of legacy internal
 * operator names by LegacyInternalOperatorNames, and the fallback that turns input which fails
 * strict parsing into a quoted text search along with its reason.
 */
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Migration.InternalOperators;

namespace Seq.Tests.Engine;

public class ExpressionTests
{
    [Fact]
    public void SearchExpressionIsParsedCheckedAndNormalized()
    {
        // ToStrictFilter gives the strict form, whether the input fell back to text matching, and
        // why; a valid input comes back exactly as written.
        UserExpressionSyntax.ToStrictFilter("Application = 'web' and (@Level in ['Error', 'Warning'] or Elapsed > 1.5) and not Has(User.Name)", out var strict, out var matchedAsText, out var reason);

        // Passing reason as the message makes a failure show why the input fell back to text.
        Assert.False(matchedAsText, reason);
        Assert.Equal("Application = 'web' and (@Level in ['Error', 'Warning'] or Elapsed > 1.5) and not Has(User.Name)", strict);
    }

    [Fact]
    public void ComparisonsTakeTheCiModifierAndBindTighterThanLogicalOperators()
    {
        // The expected tree has Or at the root with both comparisons below it, and Multiply nested
        // under Add, so arithmetic binds tighter than comparison.
        var expression = UserExpressionSyntax.ParseStrictFilter("a = 'x' ci or b <> 1 + 2 * 3");

        var or = Assert.IsType<SeqCallExpression>(expression);
        Assert.Equal("Or", or.OperatorName);
        var equal = Assert.IsType<SeqCallExpression>(or.Operands[0]);
        // ci sets IgnoreCase on the equality call instead of choosing a different operator name.
        Assert.True(equal.IgnoreCase);
        var notEqual = Assert.IsType<SeqCallExpression>(or.Operands[1]);
        var add = Assert.IsType<SeqCallExpression>(notEqual.Operands[1]);
        Assert.Equal("Add", add.OperatorName);
        Assert.Equal("Multiply", Assert.IsType<SeqCallExpression>(add.Operands[1]).OperatorName);
    }

    [Fact]
    public void LegacyCaseInsensitiveElementAtIsMigratedWithCi()
    {
        Assert.True(LegacyInternalOperatorNames.FixExpression("_Seq_ElementAtIgnoreCase(User, 'name') = 'x'", out var fixedExpression));

        // The ci modifier lands after the ElementAt call, before the comparison operator.
        Assert.Equal("ElementAt(User, 'name') ci = 'x'", fixedExpression);
    }

    [Fact]
    public void LegacyCaseInsensitiveInIsMigratedToTheInOperator()
    {
        Assert.True(LegacyInternalOperatorNames.FixExpression("_Seq_InIgnoreCase(Application, ['web'])", out var fixedExpression));

        Assert.Equal("Application in ['web'] ci", fixedExpression);
    }

    [Fact]
    public void MalformedExpressionYieldsItsErrorAndFallsBackToText()
    {
        Assert.False(UserExpressionSyntax.TryParseStrictFilter("Application = ", out _, out var error));
        Assert.False(string.IsNullOrWhiteSpace(error));

        UserExpressionSyntax.ToStrictFilter("Application = ", out var strict, out var matchedAsText, out var reason);
        Assert.True(matchedAsText);
        // The reason from ToStrictFilter is the same text as the error from TryParseStrictFilter.
        Assert.Equal(error, reason);
        // The fallback wraps the whole input, trailing space included, in double quotes.
        Assert.Equal("\"Application = \"", strict);
    }

    [Fact]
    public void BarePropertyIsRejectedAtTheRoot()
    {
        // A lone property name is rejected at the root, so it is searched as text.
        UserExpressionSyntax.ToStrictFilter("Application", out var strict, out var matchedAsText, out var reason);

        Assert.True(matchedAsText);
        Assert.Contains("property name", reason);
        Assert.Equal("\"Application\"", strict);
    }
}
