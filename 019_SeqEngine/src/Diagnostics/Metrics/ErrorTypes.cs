/*
 * Maps exceptions and exception types to stable metric error-type strings, using the type's full
 * name, with every cancellation exception reported under the single OperationCanceledException
 * name.
 */
using Seq.Engine.Queries.Executor;

namespace Seq.Engine.Diagnostics.Metrics;

public static class ErrorTypes
{
    public static string Cancelled { get; } = Of(typeof(OperationCanceledException));

    public static string QueryExecutionFailure { get; } = Of(typeof(SeqQueryExecutionException));

    public static string Of(Exception exception)
    {
        return exception is OperationCanceledException ? Cancelled : Of(exception.GetType());
    }

    public static string Of(Type exceptionType)
    {
        return exceptionType.FullName ?? exceptionType.Name;
    }
}
