/*
 * Rewrites stored expression text across the documents in a DocumentSession for one migration.
 * Each subclass supplies the rewrite, through FixExpression for filter-style fragments and
 * FixQuery for whole saved queries. Apply walks signals, API keys, dashboards, alerts, users and
 * saved queries in that order, loading every document of each type. A field is replaced only when
 * the fix method returns true, and each change is logged with its before and after text. A
 * document is stored only if at least one of its fields changed, so unchanged documents are not
 * written back.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Seq.Data.Expressions.Migrations;

abstract class ExpressionRewriteMigration : IMigration
{
    /// <summary>
    /// Returns true with a non-null replacement when the text needs rewriting; false leaves the
    /// text as it is. It is called once per fragment, so a subclass sees where clauses, group by
    /// items, columns and orderings separately, never a whole query.
    /// </summary>
    protected abstract bool FixExpression(string expression, [NotNullWhen(true)] out string? fixedExpression);

    /// <summary>
    /// Same contract as FixExpression, but for a complete query string. Only saved queries go
    /// through it.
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

    void ApplyToSignals(DocumentSession session)
    {
        foreach (var signal in session.LoadAll<Signals.Signal>())
        {
            // Tracks whether any of the signal's filters changed, so the signal is stored at most
            // once, after all its filters are checked.
            var updated = false;
            foreach (var filter in signal.Filters)
            {
                if (FixExpression(filter.Filter, out var fixedFilter))
                {
                    Log.Information("Updating signal {SignalId} filter from {Before} to {After}",
                        signal.Id, filter.Filter, fixedFilter);

                    filter.Filter = fixedFilter;
                    // Cleared whenever Filter is rewritten, so no non-strict text from before the
                    // rewrite remains beside the new filter.
                    filter.FilterNonStrict = null;
                    updated = true;
                }
            }

            if (updated)
            {
                session.Store(signal);
            }
        }
    }

    void ApplyToApiKeys(DocumentSession session)
    {
        foreach (var apiKey in session.LoadAll<Inputs.ApiKey>())
        {
            // Keys without an input filter are skipped. The null check has to run first because
            // FixExpression reads the filter's text.
            if (apiKey.InputSettings.Filter != null && FixExpression(apiKey.InputSettings.Filter.Filter, out var fixedFilter))
            {
                Log.Information("Updating API key {ApiKeyId} filter from {Before} to {After}",
                    apiKey.Id, apiKey.InputSettings.Filter.Filter, fixedFilter);

                apiKey.InputSettings.Filter.Filter = fixedFilter;
                apiKey.InputSettings.Filter.FilterNonStrict = null;
                session.Store(apiKey);
            }
        }
    }

    void ApplyToDashboards(DocumentSession session)
    {
        foreach (var dashboard in session.LoadAll<Dashboarding.Dashboard>())
        {
            // A single flag covers every chart and query in the dashboard, so the dashboard is
            // stored at most once.
            var updated = false;

            foreach (var chart in dashboard.Charts)
            {
                foreach (var chartQuery in chart.Queries)
                {
                    if (chartQuery.Where != null && FixExpression(chartQuery.Where, out var fixedWhereClause))
                    {
                        Log.Information("Updating dashboard {DashboardId} query `where` clause from {Before} to {After}",
                            dashboard.Id, chartQuery.Where, fixedWhereClause);

                        chartQuery.Where = fixedWhereClause;
                        updated = true;
                    }

                    if (chartQuery.Having != null && FixExpression(chartQuery.Having, out var fixedHaving))
                    {
                        Log.Information("Updating dashboard {DashboardId} query `having` clause from {Before} to {After}",
                            dashboard.Id, chartQuery.Having, fixedHaving);
                        
                        chartQuery.Having = fixedHaving;
                        updated = true;
                    }

                    // Uses an indexed loop because each element is a string that must be replaced
                    // inside the list, and a foreach variable can't be assigned.
                    for (var i = 0; i < chartQuery.GroupBy.Count; ++i)
                    {
                        if (FixExpression(chartQuery.GroupBy[i], out var fixedGroupByClause))
                        {
                            Log.Information("Updating dashboard {DashboardId} query `group by` clause element from {Before} to {After}",
                                dashboard.Id, chartQuery.GroupBy[i], fixedGroupByClause);
                            
                            chartQuery.GroupBy[i] = fixedGroupByClause;
                            updated = true;
                        }
                    }

                    // Measurements are objects, so setting Value changes the column in place
                    // without replacing the list entry.
                    foreach (var column in chartQuery.Measurements)
                    {
                        if (FixExpression(column.Value, out var fixedColumnValue))
                        {
                            Log.Information("Updating dashboard {DashboardId} query measurement from {Before} to {After}",
                                dashboard.Id, column.Value, fixedColumnValue);
                            
                            column.Value = fixedColumnValue;
                            updated = true;
                        }
                    }
                    
                    for (var i = 0; i < chartQuery.OrderBy.Count; ++i)
                    {
                        var ordering = chartQuery.OrderBy[i];

                        // Splits off a trailing direction so only the expression reaches
                        // FixExpression. For example, `Count(*) desc` is cut by 5 characters to
                        // `Count(*)`, rewritten, and then ` desc` is appended again. `@Timestamp
                        // asc` is cut by 4 characters and, if rewritten, is written back with no
                        // suffix. The Ordinal match is case-sensitive, so ` DESC` stays part of
                        // the expression.
                        var orderingDescending = false;
                        if (ordering.EndsWith(" desc", StringComparison.Ordinal))
                        {
                            orderingDescending = true;
                            ordering = ordering[..^5];
                        }
                        else if (ordering.EndsWith(" asc", StringComparison.Ordinal))
                        {
                            ordering = ordering[..^4];
                        }
                        
                        if (FixExpression(ordering, out var fixedOrdering))
                        {
                            // The logged Before value is the ordering without its direction
                            // suffix.
                            Log.Information("Updating dashboard {DashboardId} query ordering from {Before} to {After}",
                                dashboard.Id, ordering, fixedOrdering);
                            
                            chartQuery.OrderBy[i] = fixedOrdering + (orderingDescending ? " desc" : "");
                            updated = true;
                        }
                    }
                }
            }

            if (updated) session.Store(dashboard);
        }
    }

    void ApplyToUsers(DocumentSession session)
    {
        foreach (var user in session.LoadAll<Users.User>())
        {
            if (user.ViewFilter != null && FixExpression(user.ViewFilter.Filter, out var fixedUserFilter))
            {
                Log.Information("Updating user {UserId} filter from {Before} to {After}",
                    user.Id, user.ViewFilter.Filter, fixedUserFilter);

                user.ViewFilter.Filter = fixedUserFilter;
                user.ViewFilter.FilterNonStrict = null;
                session.Store(user);
            }
        }
    }

    void ApplyToSavedQueries(DocumentSession session)
    {
        foreach (var savedQuery in session.LoadAll<Queries.Query>())
        {
            // This implicitly ignores verbatim queries, which is as it should be (we could escape, but the user might
            // be intentionally diverging from what we would produce).
            if (FixQuery(savedQuery.Sql, out var fixedQuery))
            {
                Log.Information("Updating saved query {SqlQueryId} from {Before} to {After}",
                    savedQuery.Id, savedQuery.Sql, fixedQuery);

                savedQuery.Sql = fixedQuery;
                session.Store(savedQuery);
            }
        }
    }

    void ApplyToAlerts(DocumentSession session)
    {
        foreach (var alert in session.LoadAll<Alerting.Alert>())
        {
            var updated = false;

            if (alert.Where != null && FixExpression(alert.Where, out var fixedAlertWhere))
            {
                Log.Information("Updating {AlertId} alert filter from {Before} to {After}",
                    alert.Id, alert.Where, fixedAlertWhere);

                // The where clause is changed through UpdateWhereClause instead of a plain
                // property set, unlike Having below.
                alert.UpdateWhereClause(fixedAlertWhere);
                updated = true;
            }
            
            if (alert.Having != null && FixExpression(alert.Having, out var fixedAlertHaving))
            {
                Log.Information("Updating {AlertId} alert condition from {Before} to {After}",
                    alert.Id, alert.Having, fixedAlertHaving);
                
                alert.Having = fixedAlertHaving;
                updated = true;
            }

            // Grouping and select items are objects whose Value is changed in place, so foreach is
            // enough here.
            foreach (var group in alert.GroupBy)
            {
                if (FixExpression(group.Value, out var fixedGroup))
                {
                    Log.Information("Updating alert {AlertId} grouping from {Before} to {After}",
                        alert.Id, group.Value, fixedGroup);

                    group.Value = fixedGroup;
                    updated = true;
                }
            }

            foreach (var column in alert.Select)
            {
                if (FixExpression(column.Value, out var fixedColumn))
                {
                    Log.Information("Updating alert {AlertId} column from {Before} to {After}",
                        alert.Id, column.Value, fixedColumn);

                    column.Value = fixedColumn;
                    updated = true;
                }
            }

            if (updated) session.Store(alert);
        }
    }
}
