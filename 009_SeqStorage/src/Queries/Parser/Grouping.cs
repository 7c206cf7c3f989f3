namespace Seq.Storage.Queries.Parser
{
    /// <summary>
    /// One expression value in a <c>group by</c> clause.
    /// </summary>
    /// <seealso cref="GroupByClause" />
    abstract class Grouping
    {
    }
}
