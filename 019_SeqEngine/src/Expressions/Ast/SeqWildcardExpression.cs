/*
 * Node standing for a wildcard, holding which wildcard it is as a SeqExpressionWildcard value.
 */
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqWildcardExpression : SeqExpression
{
   public SeqWildcardExpression(SeqExpressionWildcard wildcard) => Wildcard = wildcard;

   public SeqExpressionWildcard Wildcard { get; }
}
