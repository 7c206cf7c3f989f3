/*
 * Serves as the base for migrations that rewrite stored expression text. Apply visits six document
 * kinds in a fixed order: signals, API keys, dashboards, alerts, users, then saved queries. It
 * passes each expression string to FixExpression, or a saved query's whole SQL text to FixQuery,
 * and writes back any value for which the hook returns true. A document goes to session.Store only
 * when one of its values changed, and each change is logged with its old and new text. Subclasses
 * supply only the two hooks.
 */
using System.Diagnostics.CodeAnalysis;
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Serilog;
using Seq.Server.Data.Alerting;
using Seq.Server.Data.Dashboarding;
using Seq.Server.Data.Inputs;
using Seq.Server.Data.SqlQueries;
using Seq.Server.Data.Users;

namespace Seq.Server.Data.Expressions.Migrations;

abstract class ExpressionRewriteMigration : IMigration
{
    /// <summary>
    /// Returns true with non-null rewritten text when the expression must change; returning false
    /// leaves the stored value as it is.
    /// </summary>
    protected abstract bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression);
    /// <summary>
    /// Follows the same contract as FixExpression, but receives the complete text of a saved SQL
    /// query.
    /// </summary>
    protected abstract bool FixQuery(string query, [NotNullWhen(true)] out string? fixedQuery);

    public void Apply(DocumentSession session)
    {
        ApplyToSignals(session);
        ApplyToApiKeys(session);
        ApplyToDashboards(session);
        ApplyToAlerts(session);
        ApplyToUsers(session);
        ApplyToSavedQueries(session);
    }

    /// <summary>
    /// Each filter is checked on its own, and the changed flag collects the results so the signal
    /// is stored at most once.
    /// </summary>
    void ApplyToSignals(DocumentSession session)
    {
        foreach (var signal in session.LoadAll<Signals.Signal>())
        {
            var changed = false;
            foreach (var filter in signal.Filters)
            {
                if (FixExpression(filter.Filter, out var fixedFilter))
                {
                    Log.Information("Updating signal {SignalId} filter from {Before} to {After}", signal.Id, filter.Filter, fixedFilter);
                    filter.Filter = fixedFilter;
                    // FilterNonStrict is cleared whenever Filter is replaced.
                    filter.FilterNonStrict = null;
                    changed = true;
                }
            }

            if (changed)
                session.Store(signal);
        }
    }

    void ApplyToApiKeys(DocumentSession session)
    {
        foreach (var apiKey in session.LoadAll<ApiKey>())
        {
            // Keys without an input filter are skipped; the && keeps Filter.Filter from being read
            // when Filter is null.
            if (apiKey.InputSettings.Filter != null && FixExpression(apiKey.InputSettings.Filter.Filter, out var fixedWhere))
            {
                Log.Information("Updating API key {ApiKeyId} filter from {Before} to {After}", apiKey.Id, apiKey.InputSettings.Filter.Filter, fixedWhere);
                apiKey.InputSettings.Filter.Filter = fixedWhere;
                apiKey.InputSettings.Filter.FilterNonStrict = null;
                session.Store(apiKey);
            }
        }
    }

    /// <summary>
    /// Rewrites, within every chart query, the where and having clauses, each group-by element,
    /// each measurement value and each order-by term. The dashboard is stored once if anything in
    /// any of its charts changed.
    /// </summary>
    void ApplyToDashboards(DocumentSession session)
    {
        foreach (var dashboard in session.LoadAll<Dashboard>())
        {
            var changed = false;

            foreach (var chart in dashboard.Charts)
            {
                foreach (var query in chart.Queries)
                {
                    if (query.Where != null && FixExpression(query.Where, out var fixedWhere))
                    {
                        Log.Information("Updating dashboard {DashboardId} query `where` clause from {Before} to {After}", dashboard.Id, query.Where, fixedWhere);
                        query.Where = fixedWhere;
                        changed = true;
                    }

                    if (query.Having != null && FixExpression(query.Having, out var fixedHaving))
                    {
                        Log.Information("Updating dashboard {DashboardId} query `having` clause from {Before} to {After}", dashboard.Id, query.Having, fixedHaving);
                        query.Having = fixedHaving;
                        changed = true;
                    }

                    // GroupBy and OrderBy hold plain strings, so they need indexed loops to
                    // replace elements in place, while measurement columns are changed through
                    // their Value property.
                    for (var i = 0; i < query.GroupBy.Count; i++)
                    {
                        if (FixExpression(query.GroupBy[i], out var fixedGroup))
                        {
                            Log.Information("Updating dashboard {DashboardId} query `group by` clause element from {Before} to {After}", dashboard.Id, query.GroupBy[i], fixedGroup);
                            query.GroupBy[i] = fixedGroup;
                            changed = true;
                        }
                    }

                    foreach (var column in query.Measurements)
                    {
                        if (FixExpression(column.Value, out var fixedColumn))
                        {
                            Log.Information("Updating dashboard {DashboardId} query measurement from {Before} to {After}", dashboard.Id, column.Value, fixedColumn);
                            column.Value = fixedColumn;
                            changed = true;
                        }
                    }

                    // A trailing sort direction is stripped so only the expression reaches
                    // FixExpression. For example, "@Level desc" loses its last five characters to
                    // become "@Level", and "@Level asc" loses four. Only " desc" is re-appended,
                    // so a rewritten "X asc" is stored as the bare rewritten X. Terms that need no
                    // rewrite keep their suffix.
                    for (var i = 0; i < query.OrderBy.Count; i++)
                    {
                        var orderBy = query.OrderBy[i];
                        var desc = orderBy.EndsWith(" desc");
                        if (desc)
                        {
                            orderBy = orderBy[..^5];
                        }
                        else if (orderBy.EndsWith(" asc"))
                        {
                            orderBy = orderBy[..^4];
                        }

                        if (FixExpression(orderBy, out var fixedOrderBy))
                        {
                            // The logged Before value is the term without its direction suffix.
                            Log.Information("Updating dashboard {DashboardId} query ordering from {Before} to {After}", dashboard.Id, orderBy, fixedOrderBy);
                            query.OrderBy[i] = fixedOrderBy + (desc ? " desc" : "");
                            changed = true;
                        }
                    }
                }
            }

            if (changed)
                session.Store(dashboard);
        }
    }

    /// <summary>
    /// Users without a view filter are skipped; a rewrite also clears FilterNonStrict.
    /// </summary>
    void ApplyToUsers(DocumentSession session)
    {
        foreach (var user in session.LoadAll<User>())
        {
            if (user.ViewFilter != null && FixExpression(user.ViewFilter.Filter, out var fixedFilter))
            {
                Log.Information("Updating user {UserId} filter from {Before} to {After}", user.Id, user.ViewFilter.Filter, fixedFilter);
                user.ViewFilter.Filter = fixedFilter;
                user.ViewFilter.FilterNonStrict = null;
                session.Store(user);
            }
        }
    }

    /// <summary>
    /// Saved queries go through FixQuery. Subclasses that always return false there leave these
    /// documents unchanged.
    /// </summary>
    void ApplyToSavedQueries(DocumentSession session)
    {
        foreach (var savedQuery in session.LoadAll<SqlQuery>())
        {
            if (FixQuery(savedQuery.Sql, out var fixedQuery))
            {
                Log.Information("Updating saved query {SqlQueryId} from {Before} to {After}", savedQuery.Id, savedQuery.Sql, fixedQuery);
                savedQuery.Sql = fixedQuery;
                session.Store(savedQuery);
            }
        }
    }

    /// <summary>
    /// Where is changed through UpdateWhereClause, while Having and each grouping and select
    /// column's Value are assigned directly. The alert is stored once if any of them changed.
    /// </summary>
    void ApplyToAlerts(DocumentSession session)
    {
        foreach (var alert in session.LoadAll<Alert>())
        {
            var changed = false;
            
            if (alert.Where != null && FixExpression(alert.Where, out var fixedWhere))
            {
                Log.Information("Updating {AlertId} alert filter from {Before} to {After}", alert.Id, alert.Where, fixedWhere);
                alert.UpdateWhereClause(fixedWhere);
                changed = true;
            }

            if (alert.Having != null && FixExpression(alert.Having, out var fixedHaving))
            {
                Log.Information("Updating {AlertId} alert condition from {Before} to {After}", alert.Id, alert.Having, fixedHaving);
                alert.Having = fixedHaving;
                changed = true;
            }

            foreach (var groupingColumn in alert.GroupBy)
            {
                if (FixExpression(groupingColumn.Value, out var fixedGroup))
                {
                    Log.Information("Updating alert {AlertId} grouping from {Before} to {After}", alert.Id, groupingColumn.Value, fixedGroup);
                    groupingColumn.Value = fixedGroup;
                    changed = true;
                }
            }

            foreach (var selectClause in alert.Select)
            {
                if (FixExpression(selectClause.Value, out var fixedSelect))
                {
                    Log.Information("Updating alert {AlertId} column from {Before} to {After}", alert.Id, selectClause.Value, fixedSelect);
                    selectClause.Value = fixedSelect;
                    changed = true;
                }
            }
            
            if (changed)
                session.Store(alert);
        }
    }
}
