/*
 * A lateral cross join: a set-function call bound to an alias. Unlike Column, TryGetAlias returns
 * true on every call, handing back the stored alias and call as given. DumpFormat prints `lateral
 * F as A`.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Ast;

public class CrossJoinLateral : IAliasDefinition
{
    public CrossJoinLateral(SeqExpression setFunctionCall, string alias)
    {
        SetFunctionCall = setFunctionCall;
        Alias = alias;
    }

    public string DumpFormat => "lateral " + SetFunctionCall.DumpFormat + " as " + Alias;

    public bool TryGetAlias([NotNullWhen(true)] out string? alias, [NotNullWhen(true)] out SeqExpression? expression)
    {
        alias = Alias;
        expression = SetFunctionCall;
        return true;
    }

    public SeqExpression SetFunctionCall { get; }
    public string Alias { get; }
}
