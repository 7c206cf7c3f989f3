/*
 * Defines the exception raised when a query fails to execute: a FlareUserException with a message
 * and an optional inner exception.
 */
#nullable enable

using System;

namespace Flare.Queries.Executor;

public class FlareQueryExecutionException : FlareUserException {
    public FlareQueryExecutionException(string message)
        : base(message) {
    }

    public FlareQueryExecutionException(string message, Exception innerException)
        : base(message, innerException) {
    }
}
