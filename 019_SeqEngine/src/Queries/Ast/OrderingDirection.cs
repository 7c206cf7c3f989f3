/*
 * Declares the two sort directions, with Ascending as the default value.
 */
using Seq.Engine.Queries;

namespace Seq.Engine.Queries.Ast;

public enum OrderingDirection
{
    Ascending,
    Descending,
}
