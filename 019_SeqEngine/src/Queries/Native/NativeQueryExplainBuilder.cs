/*
 * Wraps another builder and puts explain, or explain analyze when Analyze is set, in front of its
 * rendered text.
 */
namespace Seq.Engine.Queries.Native;
public class NativeQueryExplainBuilder(NativeQueryBuilder explainedQuery) : NativeQueryBuilder
{
    public NativeQueryBuilder ExplainedQuery { get; } = explainedQuery;
    public bool Analyze { get; set; }

    public override string ToString()
    {
        if (!Analyze)
            return $"explain {ExplainedQuery}";
        else
            return $"explain analyze {ExplainedQuery}";
    }
}
