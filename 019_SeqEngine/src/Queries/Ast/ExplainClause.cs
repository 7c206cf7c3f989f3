/*
 * Declares the three clause kinds Explain, Analyze and Lower for query syntax trees.
 */
using Seq.Engine.Queries;

namespace Seq.Engine.Queries.Ast;

public enum ExplainClause
{
    Explain,
    Analyze,
    Lower
}
