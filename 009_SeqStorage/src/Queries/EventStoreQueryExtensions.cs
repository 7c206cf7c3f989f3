/*
 * Runs a textual query against an event store over a UTC time range. The query is parsed, an
 * optional filter is parsed, both are planned together, and the plan is executed. Parse and
 * planning failures come back as a QueryResult carrying the errors rather than as exceptions.
 * Successful runs have their timing logged, with full inputs added when they are slow.
 */
using System;
using System.Threading;
using Seq.Storage.Events;
using Seq.Storage.Filters;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Queries.Executor;
using Seq.Storage.Queries.Parser;
using Seq.Storage.Queries.Planner;
using Seq.Storage.Structured;
using Serilog;

namespace Seq.Storage.Queries
{
    public static class EventStoreQueryExtensions
    {
        static readonly ILogger Log = global::Serilog.Log.ForContext(typeof(EventStoreQueryExtensions));

        public static QueryResult Query(
            this IEventStore store,
            string query, DateTime rangeStartUtc, DateTime rangeEndUtc,
            string filter = null,
            CancellationToken? cancel = null)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (query == null) throw new ArgumentNullException(nameof(query));

            Query parsedQuery;
            string[] parseErrors;
            string suggestedCorrection;
            // On a parse failure, the errors and any suggested correction are returned without
            // planning or executing.
            if (!QueryParser.TryParse(query, out parsedQuery, out parseErrors, out suggestedCorrection))
                return new QueryResult(parseErrors, suggestedCorrection);

            // A null filter leaves parsedFilter null for the planner.
            FilterExpression parsedFilter = null;
            if (filter != null)
                parsedFilter = FilterExpressionParser.ParseExact(filter);

            QueryPlan plan;
            // Planner errors reuse the parseErrors variable and carry no suggested correction.
            if (!QueryPlanner.Plan(parsedQuery, parsedFilter, out plan, out parseErrors))
                return new QueryResult(parseErrors, null);

            // A missing token becomes CancellationToken.None, and the current UTC time is passed
            // to the executor.
            var result = QueryExecutor.Execute(plan, store, rangeStartUtc, rangeEndUtc, cancel ?? CancellationToken.None, DateTime.UtcNow);
            // Results with errors return before any timing is logged.
            if (result.HasErrors)
                return result;

            Log.Debug("Query ran in {CalculationMS} ms", result.Statistics.Elapsed.TotalMilliseconds);
            // Only runs over 5000 ms, such as one taking 6200 ms, log the parameters and
            // statistics at Information level; faster runs get just the Debug line.
            if (result.Statistics.Elapsed.TotalMilliseconds > 5000)
            {
                var parameters = new
                {
                    query,
                    filter,
                    rangeStartUtc,
                    rangeEndUtc
                };

                Log.Information("Calculation of {@Parameters} required {@Statistics}",
                                parameters,
                                result.Statistics);
            }

            return result;
        }
    }
}
