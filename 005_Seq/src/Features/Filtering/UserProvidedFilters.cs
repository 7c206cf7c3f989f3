/*
 * Builds the filter for a user request by And-ing, in order, the principal's view filter, the
 * parsed signal expression, the given signal's own filters, and a strictly parsed filter string
 * with variables bound. Only the signal expression contributes an index expression. The lazy
 * document session is opened only when a signal expression is present. A filter string that fails
 * to parse throws SeqUserException.
 */
#nullable enable

using Seq.Data.Alerting;
using Seq.Data.Shared;
using Seq.Data.Signals;
using Seq.Data.Signals.Expressions;
using Seq.Engine;
using Seq.Engine.Expressions;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Variables;
using Seq.Features.Security;
using Seq.Features.Signals;
using Seq.Metastore;

namespace Seq.Features.Filtering;

static class UserProvidedFilters
{
    public static IndexedFilter CombineAndRestrictFilter(
        Lazy<DocumentSession> documentSession,
        ISeqPrincipal principal,
        PrincipalSecurityStore principalSecurityStore,
        Signal? signal = null,
        string? signalExpression = null,
        string? filter = null,
        IReadOnlyDictionary<string, object>? filterVariables = null)
    {
        var filterBuilder = new CombinedFilterBuilder();

        // The view filter is intersected with every other input, so no combination of the
        // remaining arguments widens the result beyond it.
        if (principalSecurityStore.IsViewFilterApplied(principal, out var viewFilter) &&
            !string.IsNullOrWhiteSpace(viewFilter.Filter))
        {
            filterBuilder.Intersect(viewFilter.Filter);
        }

        var expression = !string.IsNullOrWhiteSpace(signalExpression)
            ? SignalExpressionParser.ParseExpression(signalExpression)
            : null;

        IndexExpression? indexExpression = null;

        if (expression != null)
        {
            // Passing signal lets an expression reference to that signal resolve to this in-memory
            // object instead of the stored document.
            var builder = new SignalExpressionFilterBuilder(new IndexedEntityLoader(documentSession.Value, signal));
            var indexedFilter = builder.BuildFilter(expression);

            if (indexedFilter.Filter is not null)
                filterBuilder.Intersect(indexedFilter.Filter);

            indexExpression = indexedFilter.IndexExpression;
        }

        if (signal != null)
        {
            // The signal's filters are added only if the expression doesn't already reference its
            // id, so they aren't applied twice; a signal without an id is always added.
            if (string.IsNullOrWhiteSpace(signal.Id) || expression == null || !expression.References(signal.Id))
                filterBuilder.Intersect(signal);
        }

        if (!string.IsNullOrWhiteSpace(filter))
        {
            if (!UserExpressionSyntax.TryParseStrictFilter(filter, out var parsedFilter, out var filterError))
                throw new SeqUserException(filterError);

            // Variables are bound only when at least one is supplied.
            if (filterVariables is { Count: > 0 })
                parsedFilter = VariableBinder.BindExpressionVariables(parsedFilter, filterVariables);

            filterBuilder.Intersect(parsedFilter);
        }

        return new(filterBuilder.Build(), indexExpression, null);
    }
}
