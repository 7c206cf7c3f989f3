using Seq.Engine.Queries;

namespace Seq.Engine.Queries.Planner;

/// <summary>
/// Shares its members with ExplainClause, so any change there must be made here too.
/// </summary>
internal enum ExplainInstruction
{
    Explain,
    Analyze,
    Lower
}
