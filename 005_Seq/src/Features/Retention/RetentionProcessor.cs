/*
 * Deletes old event data according to the stored retention policies. Apply first loads the
 * policies in one short-lived document session. It skips any policy whose referenced signals are
 * missing or have no filters, and creates a bookmark for a policy that lacks one. It then runs the
 * policies in descending order of retention time through ApplyPolicy. ApplyPolicy computes a
 * cut-off, asks the data store to reclaim storage between the bookmark's lower bound and that
 * cut-off, and stores the new resume point. If any policy fails, the status provider gets an error
 * message; otherwise it is reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Seq.Data.Retention;
using Seq.Data.Shared;
using Seq.Data.Signals;
using Seq.Diagnostics.Status;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Features.Filtering;
using Seq.Metastore;
using SerilogTracing;
using Serilog;
using Serilog.Events;
using Serilog.Context;

namespace Seq.Features.Retention;

class RetentionProcessor
{
    /// <summary>
    /// Floor for the retention time used by ApplyPolicy: a policy that keeps only 5 minutes still
    /// deletes only data older than 15 minutes.
    /// </summary>
    static readonly TimeSpan ArrivalGraceTime = TimeSpan.FromMinutes(15);
    readonly ILogger _log = Log.Logger.ForContext<RetentionProcessor>();
    readonly IDataStore _dataStore;
    readonly DocumentStore _documentStore;
    readonly IClock _clock;
    readonly RetentionProcessingStatus _statusProvider;

    public RetentionProcessor(IDataStore dataStore, DocumentStore documents, IClock clock, RetentionProcessingStatus statusProvider)
    {
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
        _documentStore = documents ?? throw new ArgumentNullException(nameof(documents));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
    }

    public void Apply(CancellationToken cancel)
    {
        using var _ = _log.StartActivity("Retention processing");

        var policies = new List<(RetentionPolicy, RetentionPolicyBookmark, Dictionary<string, Signal> associatedSignals)>();

        // Policies are processed elsewhere, so keep the Session lifetime short.
        using (var session = _documentStore.BeginSession())
        {
            foreach (var policy in session.LoadAll<RetentionPolicy>())
            {
                if (!TryLoadAssociatedSignals(session, policy, out var associatedSignals))
                {
                    _log.Warning(
                        "A signal associated with retention policy {RetentionPolicyId} no longer exists, skipping the policy",
                        policy.Id);
                    continue;
                }

                var emptySignal = associatedSignals.Values.FirstOrDefault(s => s.Filters.Count == 0);
                if (emptySignal != null)
                {
                    _log.Warning(
                        "Signal {SignalTitle} associated with retention policy {RetentionPolicyId} has no filters; skipping the policy",
                        emptySignal.Title, policy.Id);
                    continue;
                }

                // A missing bookmark is created and stored in this loading session, so ApplyPolicy
                // always receives a bookmark to read its lower bound from and to update.
                if (!session.TryLoad<RetentionPolicyBookmark>(policy.BookmarkId, out var bookmark))
                {
                    _log.Information("Creating new bookmark for retention policy {RetentionPolicyId}", policy.Id);
                    bookmark = new RetentionPolicyBookmark
                    {
                        Id = policy.BookmarkId
                    };
                    session.Store(bookmark);
                }

                policies.Add((policy, bookmark, associatedSignals));
            }
        }

        _log.Information("Applying {Count} retention policies", policies.Count);
        var anyFailures = false;

        // Each policy runs in its own try block: an exception is logged and recorded in
        // anyFailures, and the remaining policies still run.
        foreach (var (retentionPolicy, bookmark, associatedSignals) in OptimizePolicyOrdering(policies))
        {
            try
            {
                ApplyPolicy(retentionPolicy, bookmark, associatedSignals, cancel);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to apply retention policy {RetentionPolicyId}", retentionPolicy.Id);
                anyFailures = true;
            }
        }

        // The status reflects only this run, so a fully successful run clears an error message
        // left by an earlier one.
        if (anyFailures)
        {
            _statusProvider.SetSystemStatusMessage(new SystemStatusMessage(LogEventLevel.Error, "The last attempt to apply retention policies failed. Retention processing may be temporarily disrupted if manual event deletion is requested."));
        }
        else
        {
            _statusProvider.Reset();
        }
    }

    // This is purely a (non-optimal) heuristic based on the assumption that a larger retention time
    // suggests events will have flowed more slowly through the storage pipeline when the policy
    // was first evaluated, therefore fewer events will be affected and the policy will run faster.
    internal static IEnumerable<(RetentionPolicy, RetentionPolicyBookmark, Dictionary<string, Signal> createdTimeExpression)> OptimizePolicyOrdering(IEnumerable<(RetentionPolicy, RetentionPolicyBookmark, Dictionary<string, Signal> createdTimeExpression)> policies)
    {
        // Policies with equal retention times keep their loading order, because OrderByDescending
        // is a stable sort.
        return policies.OrderByDescending(p => p.Item1.RetentionTime);
    }

    /// <summary>
    /// Succeeds with an empty dictionary when the policy has no removed-signal expression, and
    /// fails with a null dictionary as soon as any referenced signal id cannot be loaded.
    /// </summary>
    static bool TryLoadAssociatedSignals(DocumentSession session, RetentionPolicy policy, out Dictionary<string, Signal> associatedSignals)
    {
        var signals = new Dictionary<string, Signal>();

        if (policy.RemovedSignalExpression != null)
        {
            foreach (var signalId in policy.RemovedSignalExpression.ReferencedSignalIds)
            {
                if (!session.TryLoad<Signal>(signalId, out var loaded))
                {
                    associatedSignals = null;
                    return false;
                }

                signals.Add(loaded.Id, loaded);
            }
        }

        associatedSignals = signals;
        return true;
    }

    /// <summary>
    /// Computes the deletion range for one policy and reclaims storage in it through the data
    /// store. If that made progress, it moves the bookmark to the returned resume point.
    /// </summary>
    void ApplyPolicy(RetentionPolicy retentionPolicy, RetentionPolicyBookmark bookmark, IReadOnlyDictionary<string, Signal> associatedSignals, CancellationToken cancel)
    {
        using var __ = LogContext.PushProperty("RetentionPolicyId", retentionPolicy.Id);
        using var ___ = _log.StartActivity("Process retention policy {RetentionPolicyId}", retentionPolicy.Id);

        var retentionTime = retentionPolicy.RetentionTime;
        if (retentionTime < ArrivalGraceTime) retentionTime = ArrivalGraceTime;

        // Example: a 30-day policy evaluated at 10:37:20 UTC deletes data older than 10:35:00
        // thirty days earlier, because AlignDownToTick rounds the cut-off down to a 5-minute
        // boundary.
        var deletingUntil = AlignDownToTick(_clock.UtcNow - retentionTime);

        // For a policy that removes all data these keep their defaults, so deletingFrom stays null
        // and the bookmark is never consulted.
        IndexedFilter indexedFilter = default;
        string indexExpressionString = null;
        DateTime? deletingFrom = null;

        if (retentionPolicy.RemovedSignalExpression != null)
        {
            indexedFilter = SignalFilters.Combine(new IndexedEntityLoader(id => associatedSignals[id], null), retentionPolicy.RemovedSignalExpression);
            indexExpressionString = indexedFilter.IndexExpression?.ToString();

            // The lower bound is looked up by the index expression's text, which is the same key
            // that Update receives after a run that made progress.
            deletingFrom = bookmark.GetLowerBound(indexExpressionString);
            _log.Information(
                "Removing data from {DataSource} before {DeletingUntilUtc:u} matching {RemovedSignalExpression} under policy {RetentionPolicyId} (deleting from {DeletingFrom:u})",
                retentionPolicy.DataSource,
                deletingUntil,
                retentionPolicy.RemovedSignalExpression,
                retentionPolicy.Id,
                deletingFrom);
        }
        else
        {
            _log.Information(
                "Removing all data from {DataSource} before {DeletingUntilUtc:u} under policy {RetentionPolicyId}",
                retentionPolicy.DataSource,
                deletingUntil,
                retentionPolicy.Id);
        }
        // Comparing a null deletingFrom gives false, so a policy without a signal expression never
        // takes this early return.
        if (deletingFrom >= deletingUntil)
        {
            _log.Information("The policy has already run for the target time range, skipping");
            return;
        }

        var sw = Stopwatch.StartNew();
        var result = _dataStore.ReclaimStorage(new DateTimeRangeBounds(deletingFrom, deletingUntil), indexedFilter.Filter, indexedFilter.IndexExpression, retentionPolicy.DataSource.AsStorageSchema(), cancel);
        sw.Stop();

        // Without progress the bookmark is left unchanged, so the next run starts from the same
        // lower bound.
        if (!result.Progressed)
        {
            _log.Information("The policy ran but took no action; elapsed {Elapsed:0.000} ms", sw.Elapsed.TotalMilliseconds);
            return;
        }

        // Headway is the length of the deleted range divided by the elapsed time, both in ticks.
        // For example, one day (864,000,000,000 ticks) reclaimed in 2 seconds (20,000,000 ticks)
        // gives 43,200. Math.Max keeps the divisor at least 1.
        long? headway = deletingFrom != null
            ? ((deletingUntil - deletingFrom.Value).Ticks / Math.Max(sw.Elapsed.Ticks, 1))
            : null;
        const long HeadwayToWarn = 10;
        // A null headway compares false against 10, so the all-data case logs at Information; only
        // a known headway below 10 logs a warning.
        var level = headway < HeadwayToWarn ? LogEventLevel.Warning : LogEventLevel.Information;
        _log.Write(level,
            "Retention policy progressed in {Elapsed:0.000} ms (headway: {Headway}×), will resume from {ResumeStart:u}",
            sw.Elapsed.TotalMilliseconds, headway, result.ResumeStart);
        // The bookmark is stored through a new session, because the session that loaded it was
        // disposed in Apply.
        bookmark.Update(indexExpressionString, result.ResumeStart);
        using var session = _documentStore.BeginSession();
        session.Store(bookmark);
    }

    /// <summary>
    /// Rounds down to the start of the 5-minute slot: 14:07:30 is 847.5 minutes after midnight,
    /// 847.5 % 5 is 2.5, and 845 minutes gives 14:05:00 on the same date.
    /// </summary>
    static DateTime AlignDownToTick(in DateTime dateTime)
    {
        var ticked = dateTime.Date;
        return ticked.Add(TimeSpan.FromMinutes(dateTime.TimeOfDay.TotalMinutes - dateTime.TimeOfDay.TotalMinutes % 5));
    }
}
