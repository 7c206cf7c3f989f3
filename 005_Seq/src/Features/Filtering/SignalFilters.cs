/*
 * Builds one IndexedFilter from an optional signal expression and an optional filter string,
 * joined with And. The signal expression supplies a filter part and the index expression, while
 * the filter string narrows only the filter and never the index. The session overload wraps the
 * session in an IndexedEntityLoader that has no modified signal.
 */
using Seq.Data.Signals.Expressions;
using Seq.Engine.Indexes.Expressions;
using Seq.Metastore;

namespace Seq.Features.Filtering;

static class SignalFilters
{
    public static IndexedFilter Combine(IndexedEntityLoader loader, SignalExpression? signalExpression = null, string? filter = null)
    {
        var filterBuilder = new CombinedFilterBuilder();

        IndexExpression? indexExpression = null;

        if (signalExpression != null)
        {
            var expressionBuilder = new SignalExpressionFilterBuilder(loader);
            var expression = expressionBuilder.BuildFilter(signalExpression);

            if (expression.Filter is not null)
                filterBuilder.Intersect(expression.Filter);

            indexExpression = expression.IndexExpression;
        }

        if (!string.IsNullOrWhiteSpace(filter)) filterBuilder.Intersect(filter);
        // If neither input is given, both the filter and the index come back null.
        return new(filterBuilder.Build(), indexExpression, null);
    }

    public static IndexedFilter Combine(DocumentSession documentSession, SignalExpression? signalExpression = null, string? filter = null)
    {
        return Combine(new IndexedEntityLoader(documentSession), signalExpression, filter);
    }
}
