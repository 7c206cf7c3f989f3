/*
 * A user-facing execution error; RowLimiter raises it when a default row limit is exceeded.
 */
namespace Seq.Engine.Queries.Executor;

public class SeqQueryExecutionException : SeqUserException
{
    public SeqQueryExecutionException(string message) : base(message) {}
}
