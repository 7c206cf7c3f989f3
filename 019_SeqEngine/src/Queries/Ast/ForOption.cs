/*
 * One option of a for clause, made of a name and arguments that may each be null. It prints by
 * formatting an equivalent call expression.
 */
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Queries.Ast;

public class ForOption
{
    public ForOption(string? name, SeqExpression[]? arguments)
    {
        Name = name;
        Arguments = arguments;
    }

    public string DumpFormat => SeqExpressionDumpFormatter.Format(new SeqCallExpression(false, Name, Arguments));

    public string? Name { get; }
    public SeqExpression[]? Arguments { get; }
}
