using System;

namespace Seq.Storage.Queries.Executor
{
    /// <summary>
    /// Thrown for failures during execution, such as exceeding the default row limit, so its
    /// message is meant for the user.
    /// </summary>
    public class SeqQueryExecutionException : SeqException
    {
        public SeqQueryExecutionException(string message)
            : base(message)
        {
        }

        public SeqQueryExecutionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
