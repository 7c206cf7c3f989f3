/*
 * Keeps an in-memory list of entries for enabled alerts and runs a worker-pool loop that
 * repeatedly queries the event store for each due entry. Each check's result is recorded in an
 * AlertActivity document, and notifications go out when the alert condition matches or its query
 * fails. Activate starts the loop. The loop prunes activity for deleted alerts, builds entries
 * through UpdateActiveAlert, pauses through 300 calls to clock.Sleep(100), then runs a check pass
 * after each clock.Sleep(1000) until cancelled. Every change swaps in a new array under _sync, so
 * CheckAlerts can iterate a snapshot without the lock. Deactivate cancels the loop, blocks until
 * it ends, then clears the list.
 */
using System.Diagnostics;
using Seq.Data.Alerting;
using Seq.Data.Users;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Queries;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Metastore;
using Seq.Server.Features.Filtering;
using Serilog;
using Serilog.Events;
using SerilogTracing;

#nullable enable

namespace Seq.Server.Features.Alerting;

class AlertProcessor : IActiveComponent
{
    /// <summary>
    /// Limits the detection query of a single check; the timeout token is linked to the loop's
    /// token, so stopping the processor still cancels the query sooner.
    /// </summary>
    static readonly TimeSpan AlertCheckQueryTimeout = TimeSpan.FromMinutes(5);
    IAlertNotifier alertNotifier;
    WorkerPool workerPool;
    IClock clock;
    DocumentStore documentStore;
    IDataStore dataStore;
    readonly ILogger _log;
    /// <summary>
    /// Set once the startup pause ends, just before the first check pass; volatile so a read on
    /// another thread sees the write.
    /// </summary>
    internal volatile bool _testIsStarted;
    /// <summary>
    /// Guards _activeAlerts, _stopTokenSource and _runLoop. System.Threading.Lock is re-entrant,
    /// and UpdateActiveAlerts and Run rely on that when they call UpdateActiveAlert while already
    /// holding it.
    /// </summary>
    readonly Lock _sync;
    readonly ActiveComponentStateGuard _guard;
    CancellationTokenSource? _stopTokenSource;
    /// <summary>
    /// Never mutated in place: each update builds a new array, so a reference taken by CheckAlerts
    /// stays consistent while it iterates.
    /// </summary>
    IReadOnlyList<AlertProcessorEntry> _activeAlerts;
    /// <summary>
    /// Task returned by workerPool.Run for the check loop; Deactivate blocks on it.
    /// </summary>
    Task? _runLoop;

    public AlertProcessor(IAlertNotifier alertNotifier, WorkerPool workerPool, IClock clock, DocumentStore documentStore, IDataStore dataStore)
    {
        this.alertNotifier = alertNotifier;
        this.workerPool = workerPool;
        this.clock = clock;
        this.documentStore = documentStore;
        this.dataStore = dataStore;
        _log = Log.ForContext<AlertProcessor>();
        _sync = new Lock();
        _guard = new ActiveComponentStateGuard("Alert Processor");
        _activeAlerts = Array.Empty<AlertProcessorEntry>();
    }

    public void Activate(CancellationToken cancellationToken = default)
    {
        _log.Debug("Alert processor starting");

        using (_sync.EnterScope())
        {
            _guard.OnActivating();

            _stopTokenSource = new CancellationTokenSource();

            _runLoop = workerPool.Run(
                "Monitor alerts and trigger notifications",
                cancel =>
                {
                    // Cancelling either the pool's token or _stopTokenSource ends Run; the linked
                    // source is disposed only after Run returns.
                    using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel, _stopTokenSource.Token);
                    Run(linkedTokenSource.Token);
                });

            _guard.OnActivated();
        }
    }

    public void Deactivate(CancellationToken cancellationToken = default)
    {
        _log.Information("Stopping alert processor");

        using (_sync.EnterScope())
        {
            _guard.OnDeactivating();

            _stopTokenSource!.Cancel();

            // Run loop will complete on next check after token cancellation
        }

        // Waited on outside the lock because Run enters _sync while loading alerts, so holding the
        // lock here could deadlock if the loop were still in that phase.
        _runLoop!.GetAwaiter().GetResult();

        using (_sync.EnterScope())
        {
            _runLoop = null;

            _stopTokenSource!.Dispose();
            _stopTokenSource = null;

            // Cleared so a later Activate rebuilds every entry from the store, taking last-check
            // and suppression times from AlertActivity.
            _activeAlerts = Array.Empty<AlertProcessorEntry>();

            _guard.OnDeactivated();
        }
    }

    /// <summary>
    /// Builds a fresh entry for one alert and swaps it in, replacing any entry with the same id.
    /// loading only silences the information log. scheduleImmediately hands the entry a null
    /// last-check time instead of the computed one.
    /// </summary>
    public void UpdateActiveAlert(Alert alert, bool loading = false, bool scheduleImmediately = false)
    {
        if (!loading)
            _log.Information("Updating active alert {AlertId}", alert.Id);

        // Disabled alerts are removed before anything is loaded, so disabling works even when the
        // owner or activity can't be read.
        if (alert.IsDisabled)
        {
            RemoveActiveAlert(alert);
            return;
        }

        using (_sync.EnterScope())
        {
            var utcNow = clock.UtcNow;

            // Entries are unique per alert id because updates replace rather than append;
            // SingleOrDefault would throw on a duplicate.
            var current = _activeAlerts.SingleOrDefault(a => a.AlertId == alert.Id);

            using var session = documentStore.BeginSession();

            User? owner = null;
            // An alert with no OwnerId gets no view filter. An owner id that can't be loaded takes
            // the alert out of checking instead.
            if (alert.OwnerId != null && !session.TryLoad<User>(alert.OwnerId, out owner))
            {
                Log.Warning("The owner {OwnerId} of alert {AlertId} could not be loaded", alert.OwnerId, alert.Id);
                RemoveActiveAlert(alert);
                return;
            }

            // Created on first use because PersistState only updates an activity document that
            // already exists.
            if (!session.TryLoad(AlertActivity.ActivityIdForAlert(alert.Id), out AlertActivity? alertActivity))
            {
                alertActivity = new AlertActivity(alert.Id)
                {
                    Id = AlertActivity.ActivityIdForAlert(alert.Id),
                };
                session.Store(alertActivity);
            }

            // The query filter is the intersection of the signal's filter and the owner's view
            // filter, each applied only when present.
            var combinedFilter = new CombinedFilterBuilder();
            IndexExpression? requiredIndexExpression = null;
            string? signalExpressionDescription = null;

            if (alert.SignalExpression != null)
            {
                var builder = new SignalExpressionFilterBuilder(new IndexedEntityLoader(session), requireSingleSource: true);
                var filter = builder.BuildFilter(alert.SignalExpression);

                if (filter.Filter != null)
                    combinedFilter.Intersect(filter.Filter);

                requiredIndexExpression = filter.IndexExpression;
                signalExpressionDescription = filter.Description;
            }

            if (owner?.ViewFilter != null)
            {
                combinedFilter.Intersect(owner.ViewFilter.Filter);
            }

            var queryFilter = combinedFilter.Build();

            // An existing entry keeps its in-memory last check, so edits don't reset its schedule.
            // Otherwise the later of the stored LastCheck and SuppressedUntil is used: LastCheck
            // 10:00 and SuppressedUntil 10:30 gives 10:30. With LastCheck null the lifted
            // comparison is false, so SuppressedUntil wins. With neither stored, the current time
            // is used.
            var lastCheck = current != null
                ? current.LastCheck
                : alertActivity.SuppressedUntil != null
                    ? (alertActivity.LastCheck > alertActivity.SuppressedUntil ? alertActivity.LastCheck : alertActivity.SuppressedUntil)
                    : alertActivity.LastCheck ?? utcNow;

            var rawConfiguration = new AlertRawConfiguration(
                alert.Title,
                alert.Having,
                alert.SignalExpression,
                signalExpressionDescription,
                owner?.Id,
                owner?.Username,
                alert.NotificationLevel,
                alert.NotificationProperties);

            var queryWithCondition = AlertQueryBuilder.BuildAlertSqlQuery(alert);

            var contributingEventsTemplate = BuildContributingEventsTemplate(alert);

            var newOrUpdated = new AlertProcessorEntry(
                clock,
                scheduleImmediately ? null : lastCheck,
                alert.Id,
                queryWithCondition,
                requiredIndexExpression,
                queryFilter,
                alert.TimeGrouping,
                alert.SuppressionTime,
                alert.NotificationChannels.Select(c => c.Clone()),
                rawConfiguration,
                contributingEventsTemplate);

            if (current == null)
            {
                _activeAlerts = _activeAlerts
                    .Concat(new[] { newOrUpdated })
                    .ToArray();
            }
            else
            {
                _activeAlerts = _activeAlerts
                    .Select(a => a == current ? newOrUpdated : a)
                    .ToArray();
            }
        }
    }

    /// <summary>
    /// Filters by id, so removing an alert that has no entry changes nothing.
    /// </summary>
    public void RemoveActiveAlert(Alert alert)
    {
        _log.Information("Removing active alert {AlertId}", alert.Id);

        using (_sync.EnterScope())
        {
            _activeAlerts = _activeAlerts
                .Where(a => a.AlertId != alert.Id)
                .ToArray();
        }
    }

    public void UpdateActiveAlerts(User user)
    {
        _log.Information("Updating active alerts for owner {UserId}", user.Id);

        // Rebuilds every entry owned by this user, so a changed view filter reaches the entry's
        // query filter.
        UpdateActiveAlerts(a => a.RawConfiguration.OwnerId == user.Id);
    }

    public void UpdateActiveAlerts(Seq.Data.Signals.Signal signal)
    {
        _log.Information("Updating active alerts using signal {SignalId}", signal.Id);

        // Rebuilds entries whose signal expression references this signal, because the signal's
        // filter is built into an entry's CombinedFilters only when the entry is created.
        UpdateActiveAlerts(a =>
            a.RawConfiguration.SignalExpression != null && a.RawConfiguration.SignalExpression.References(signal.Id));
    }

    /// <summary>
    /// Selects matching ids under the lock, reloads those alerts from the store and passes each to
    /// UpdateActiveAlert. That call may instead remove an alert that is now disabled or whose owner
    /// is gone.
    /// </summary>
    void UpdateActiveAlerts(Func<AlertProcessorEntry, bool> predicate)
    {
        using (_sync.EnterScope())
        {
            var alertIds = _activeAlerts
                .Where(predicate)
                .Select(a => a.AlertId)
                .Distinct();

            Alert[] alerts;
            using (var session = documentStore.BeginSession())
            {
                alerts = alertIds
                    .Select(a => session.Load<Alert>(a))
                    .ToArray();
            }

            foreach (var alert in alerts)
            {
                UpdateActiveAlert(alert);
            }
        }
    }

    static ContributingEventQueryTemplate BuildContributingEventsTemplate(Alert alert)
    {
        return new ContributingEventQueryTemplate(alert.Where, alert.TimeGrouping, alert.GroupBy);
    }

    /// <summary>
    /// Worker loop body: a one-time load of all alerts into entries, a startup pause, then repeated
    /// check passes until the token is cancelled.
    /// </summary>
    void Run(CancellationToken cancel)
    {
        using (_sync.EnterScope())
        {
            Dictionary<string, Alert> alerts;

            using (var session = documentStore.BeginSession())
            {
                alerts = session.LoadAll<Alert>().ToDictionary(a => a.Id, a => a);

                // Remove activity for deleted alerts
                var activities = session.LoadAll<AlertActivity>();
                foreach (var activity in activities)
                {
                    // Activity documents whose AlertId matches no stored alert are deleted in the
                    // same session that loaded the alerts.
                    if (!alerts.ContainsKey(activity.AlertId))
                    {
                        session.Remove<AlertActivity>(activity.Id);
                    }
                }
            }

            // Each alert is loaded inside its own try, so one that fails to build doesn't keep the
            // others from being checked.
            foreach (var alert in alerts.Values)
            {
                if (alert.IsDisabled)
                {
                    Log.Debug("Alert {AlertId} is disabled; skipping", alert.Id);
                    continue;
                }

                try
                {
                    UpdateActiveAlert(alert, loading: true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Could not load alert {AlertId}", alert.Id);
                }
            }
        }

        // Give query expression types etc. a chance to load before testing begins
        for (int i = 0; i < 300 && !cancel.IsCancellationRequested; ++i)
        {
            clock.Sleep(100);
        }

        _testIsStarted = true;

        // An exception from a pass is logged and the loop continues. Cancellation is checked again
        // before sleeping, so Deactivate doesn't wait through an extra pause.
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                CheckAlerts(cancel);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unhandled exception raised while checking alerts");
            }

            if (cancel.IsCancellationRequested) 
                break;

            clock.Sleep(1000);
        }
    }

    /// <summary>
    /// Takes the current array under the lock and iterates it without the lock, so long-running
    /// queries don't block UpdateActiveAlert; updates made meanwhile apply on the next pass.
    /// </summary>
    void CheckAlerts(CancellationToken cancel)
    {
        IReadOnlyList<AlertProcessorEntry> activeAlerts;
        using (_sync.EnterScope())
        {
            activeAlerts = _activeAlerts;
        }

        foreach (var entry in activeAlerts)
        {
            if (cancel.IsCancellationRequested)
                return;

            CheckAlert(entry, cancel);
        }
    }

    /// <summary>
    /// Runs one check if the entry reports it is due, over the from/to range it returns. Query
    /// errors suppress the alert and send failure notifications. Rows in any slice record an
    /// occurrence, suppress the alert and notify. No rows only records the check time. Any
    /// exception is logged, suppresses the alert and records a generic failure without notifying.
    /// </summary>
    void CheckAlert(AlertProcessorEntry entry, CancellationToken cancel)
    {
        var utcNow = clock.UtcNow;

        if (!entry.TryBeginCheck(utcNow, out var from, out var to))
            return;

        using var activity = _log.StartActivity("Check alert {AlertId}", entry.AlertId);

        try
        {
            _log.Debug("Check is due for alert {ActiveAlert}", entry);

            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            linkedTokenSource.CancelAfter(AlertCheckQueryTimeout);

            var stopwatch = Stopwatch.StartNew();
            var results = dataStore.Query(
                entry.QueryWithCondition,
                new DateTimeRangeBounds(from,to),
                entry.CombinedFilters,
                entry.IndexExpression,
                cancellationToken:linkedTokenSource.Token);
            stopwatch.Stop();

            // Only logged; a check that took over a minute still proceeds.
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(60))
            {
                _log.Warning("Alert {AlertId} detection processing took {Elapsed:0} ms", entry.AlertId, stopwatch.ElapsedMilliseconds);
            }

            if (results.HasErrors)
            {
                _log.Warning("Alert {AlertId} failed; query {Sql} over applied signals and filters produced errors {Errors}",
                    entry.AlertId, entry.QueryWithCondition, results.Errors);

                // Failures also start suppression, and the returned time is both persisted and
                // passed to each channel.
                var suppressedUntil = entry.BeginSuppression();
                PersistState(entry.AlertId, utcNow, suppressedUntil, failures: results.Errors);

                foreach (var channel in entry.NotificationChannels)
                {
                    alertNotifier.DispatchAlertFailureNotification(
                        channel,
                        utcNow,
                        entry,
                        from,
                        to,
                        results.Errors,
                        suppressedUntil);
                }

                activity.Complete(LogEventLevel.Debug);
                return;
            }

            // The alert query groups by time, so a non-slice result is unexpected; the throw lands
            // in the catch below and is handled as an internal error.
            if (results.Slices == null) throw new InvalidOperationException("Expected a time slice result set.");

            // The query's having condition keeps only groups that meet it, so any row in any slice
            // means the alert fired.
            if (results.Slices.Any(sl => sl.Rowset.Length != 0))
            {
                // Condition matched within the check range
                _log.Information("Alert {AlertId} triggered; query {Sql} over applied signals and filters produced results",
                    entry.AlertId, entry.QueryWithCondition);

                var suppressedUntil = entry.BeginSuppression();

                // One notification record per channel is attached to the occurrence before it is
                // persisted.
                var occurrence = new AlertOccurrence(utcNow, new DateTimeRange(from, to), entry.RawConfiguration.NotificationLevel);
                foreach (var channel in entry.NotificationChannels)
                {
                    occurrence.Notifications.Add(new AlertNotification(channel.NotificationAppInstanceId));
                }

                // Persisted before dispatching, so the occurrence is recorded even if a
                // notification call throws.
                PersistState(entry.AlertId, utcNow, suppressedUntil, occurrence);

                foreach (var channel in entry.NotificationChannels)
                {
                    QueryResult? contributingEvents = null;
                    // Each channel that wants contributing events gets its own query built from
                    // the matching slices and capped by that channel's limit, run over the same
                    // range and filters.
                    if (channel.IncludeContributingEvents)
                    {
                        var contributingEventsQuery = entry.ContributingEventQueryTemplate.GetContributingEventsQuery(
                            results.Slices,
                            channel.IncludedContributingEventLimit);

                        contributingEvents = dataStore.Query(
                            contributingEventsQuery,
                            new DateTimeRangeBounds(from, to),
                            entry.CombinedFilters,
                            entry.IndexExpression,
                            cancellationToken: cancel);
                    }

                    alertNotifier.DispatchAlertNotification(channel, utcNow, entry, from, to, results, contributingEvents, suppressedUntil);
                }
            }
            else
            {
                // The default arguments clear SuppressedUntil and LastCheckFailures and mark the
                // check as not triggered.
                PersistState(entry.AlertId, utcNow);
            }

            activity.Complete(LogEventLevel.Debug);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Alert {AlertId} could not be processed; no error notification was sent", entry.AlertId);
            activity.Complete(LogEventLevel.Error, ex);

            // Unexpected errors will end up in the error log and should be actioned by an admin.
            var suppressedUntil = entry.BeginSuppression();
            // The stored failure text is generic; exception details go only to the log.
            PersistState(entry.AlertId, utcNow, suppressedUntil, failures: new[] { "An internal error occurred." });
        }
    }

    /// <summary>
    /// Writes one check's outcome to the alert's activity document and writes nothing if that
    /// document doesn't exist. The four check fields are overwritten on every call, so omitted
    /// arguments reset them.
    /// </summary>
    void PersistState(string alertId, DateTime checkTime, DateTime? suppressedUntil = null, AlertOccurrence? occurrence = null, string[]? failures = null)
    {
        using var session = documentStore.BeginSession();

        if (session.TryLoad(AlertActivity.ActivityIdForAlert(alertId), out AlertActivity? alertActivity))
        {
            alertActivity.LastCheck = checkTime;
            alertActivity.LastCheckTriggered = occurrence is not null;
            alertActivity.LastCheckFailures = failures;
            alertActivity.SuppressedUntil = suppressedUntil;
            if (occurrence != null)
            {
                alertActivity.TotalOccurrences++;
                alertActivity.RecentOccurrences.Insert(0, occurrence);
                // Keeps the five newest occurrences. After a sixth is inserted at the front, index
                // 5 holds the oldest; its detection time goes to LastEarlierOccurrence before it
                // is dropped.
                if (alertActivity.RecentOccurrences.Count > 5)
                {
                    alertActivity.LastEarlierOccurrence = alertActivity.RecentOccurrences[5].DetectedAt;
                    alertActivity.RecentOccurrences.RemoveRange(5, alertActivity.RecentOccurrences.Count - 5);
                }

                alertActivity.RecentOccurrenceRanges.Insert(0, occurrence.Range());
                // Ranges are kept while they end within the last day of clock time; older ones are
                // pruned only when a new occurrence is recorded.
                var maxAge = clock.UtcNow.AddDays(-1);
                alertActivity.RecentOccurrenceRanges.RemoveAll(r => r.DetectedOverRange.End < maxAge);
            }
            session.Store(alertActivity);
        }
    }

    public void Dispose()
    {
        _guard.OnDisposed();
    }
}
