/*
 * Extension helpers for chaining Sprache parse results, running the next step only on success or
 * only on failure.
 */
using Sprache;
using System;

namespace Seq.Storage.Filters.Expressions
{
    static class ResultHelper
    {
        public static IResult<U> IfSuccess<T, U>(this IResult<T> result, Func<IResult<T>, IResult<U>> next)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (result.WasSuccessful)
                return next(result);

            // A failure is re-typed to U, keeping its remainder, message and expectations, so
            // error details survive the chain.
            return Result.Failure<U>(result.Remainder, result.Message, result.Expectations);
        }

        public static IResult<T> IfFailure<T>(this IResult<T> result, Func<IResult<T>, IResult<T>> next)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (!result.WasSuccessful)
                return next(result);

            return result;
        }
    }
}
