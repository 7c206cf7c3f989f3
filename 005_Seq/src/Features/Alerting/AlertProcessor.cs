/*
 * Keeps an in-memory list of enabled alerts, each as an AlertProcessorEntry holding its query,
 * filters and notification channels, and runs a background loop that checks the due ones against
 * the data store. Activate starts Run on the worker pool; Run loads all alerts, deletes activity
 * documents whose alert no longer exists, waits, then calls CheckAlerts with a one-second sleep
 * between passes until cancelled. The update, reload and remove methods rebuild or drop entries
 * under _sync and always assign a new collection instead of changing the old one, so a pass can
 * iterate a snapshot without holding the lock. A check that yields results, errors or an exception
 * begins suppression, records the outcome in the alert's AlertActivity document through
 * PersistState, and, for results or query errors, dispatches a notification per channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Seq.Data.Alerting;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Diagnostics.Metrics;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Queries;
using Seq.Engine.Queries.Executor;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Features.Filtering;
using Seq.Metastore;
using Seq.Metastore.Documents;

namespace Seq.Features.Alerting;

class AlertProcessor : IActiveComponent
{
    /// <summary>
    /// Upper bound on each detection query; CheckAlert links it with the worker's token and the
    /// loop's token, so whichever fires first cancels the query.
    /// </summary>
    static readonly TimeSpan AlertCheckQueryTimeout = TimeSpan.FromMinutes(5);

    readonly IAlertNotifier _alertNotifier;
    readonly WorkerPool _workerPool;
    readonly IClock _clock;
    readonly DocumentStore _documentStore;
    readonly IDataStore _dataStore;
    readonly ILogger _log;

    /// <summary>
    /// Set only by Run, after its initial wait; volatile so a read on another thread sees the write
    /// without taking _sync.
    /// </summary>
    internal volatile bool _testIsStarted;

    /// <summary>
    /// Guards changes to _activeAlerts, _stopTokenSource and _runLoop, and keeps rebuilding the
    /// list from running alongside Run's initial load.
    /// </summary>
    readonly Lock _sync = new();
    readonly ActiveComponentStateGuard _guard;
    CancellationTokenSource? _stopTokenSource;
    /// <summary>
    /// Never changed in place: every update assigns a new collection, so code holding an earlier
    /// reference keeps a consistent list.
    /// </summary>
    IReadOnlyList<AlertProcessorEntry> _activeAlerts;
    Task? _runLoop;

    public AlertProcessor(IAlertNotifier alertNotifier, WorkerPool workerPool, IClock clock, DocumentStore documentStore, IDataStore dataStore)
    {
        _alertNotifier = alertNotifier;
        _workerPool = workerPool;
        _clock = clock;
        _documentStore = documentStore;
        _dataStore = dataStore;
        _log = Log.ForContext<AlertProcessor>();
        _guard = new("Alert Processor");
        _activeAlerts = [];
    }

    internal bool TestIsActive(string alertId)
    {
        // Reads the list reference without _sync; since the list is replaced rather than mutated,
        // this sees either the whole old list or the whole new one.
        return _activeAlerts.Any(a => a.AlertId == alertId);
    }

    public void Activate(CancellationToken cancellationToken = default)
    {
        _log.Debug("Alert processor starting");
        using (_sync.EnterScope())
        {
            _guard.OnActivating();

            _stopTokenSource = new();
            _runLoop = _workerPool.Run("Monitor alerts and trigger notifications", cancel =>
            {
                using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel, _stopTokenSource!.Token);
                Run(cancellationTokenSource.Token);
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

            // Only the cancel happens under the lock; Run and CheckAlerts take _sync, so waiting
            // for the loop while holding it could deadlock.
            _stopTokenSource!.Cancel();
        }
        // Blocks until Run returns, so no check is in progress when the state below is cleared.
        _runLoop!.GetAwaiter().GetResult();
        using (_sync.EnterScope())
        {
            _runLoop = null;
            _stopTokenSource.Dispose();
            _stopTokenSource = null;
            // Emptied so a later Activate rebuilds the list from the stored documents in Run.
            _activeAlerts = [];

            _guard.OnDeactivated();
        }
    }

    /// <summary>
    /// Builds an entry from the alert, its owner and its activity document and inserts it or
    /// replaces the existing one with the same id. loading only silences the information log during
    /// startup; scheduleImmediately passes null instead of the computed time. Disabled alerts,
    /// owners that cannot be loaded and deactivated owners all lead to the alert being removed
    /// instead.
    /// </summary>
    public void UpdateActiveAlert(Alert alert, bool loading = false, bool scheduleImmediately = false)
    {
        if (!loading)
            _log.Information("Updating active alert {AlertId}", alert.Id);

        if (alert.IsDisabled)
        {
            RemoveActiveAlert(alert);
            return;
        }

        using (_sync.EnterScope())
        {
            AlertProcessorEntry newOrUpdated;
            DateTime now = _clock.UtcNow;
            // SingleOrDefault relies on the list holding at most one entry per alert id, which the
            // insert-or-replace below keeps.
            AlertProcessorEntry? current = _activeAlerts.SingleOrDefault(a => a.AlertId == alert.Id);
            using (DocumentSession session = _documentStore.BeginSession())
            {
                User? owner = null;
                if (alert.OwnerId != null && !session.TryLoad(alert.OwnerId, out owner))
                {
                    Serilog.Log.Warning("The owner {OwnerId} of alert {AlertId} could not be loaded", alert.OwnerId, alert.Id);
                    RemoveActiveAlert(alert);
                    return;
                }

                if (owner is { IsDeactivated: true })
                {
                    _log.Debug("The owner {OwnerId} of alert {AlertId} is deactivated; alert will not be checked", alert.OwnerId, alert.Id);
                    RemoveActiveAlert(alert);
                    return;
                }

                // An alert with no activity document gets a new one stored in this session, so
                // PersistState later finds one to update.
                if (!session.TryLoad(AlertActivity.ActivityIdForAlert(alert.Id), out AlertActivity? activity))
                {
                    activity = new(alert.Id) { Id = AlertActivity.ActivityIdForAlert(alert.Id) };
                    session.Store(activity);
                }

                // The signal's filter and the owner's view filter are intersected, so events must
                // pass both; the index expression and description come from the signal alone.
                CombinedFilterBuilder filterBuilder = new();
                IndexExpression? indexExpression = null;
                string? description = null;
                if (alert.SignalExpression != null)
                {
                    SignalExpressionFilterBuilder signalFilterBuilder = new(new IndexedEntityLoader(session), includeDescription: true);
                    IndexedFilter filter = signalFilterBuilder.BuildFilter(alert.SignalExpression);
                    if (filter.Filter != null)
                        filterBuilder.Intersect(filter.Filter);
                    indexExpression = filter.IndexExpression;
                    description = filter.Description;
                }

                if (owner?.ViewFilter != null)
                    filterBuilder.Intersect(owner.ViewFilter.Filter);

                SeqExpression? combinedFilters = filterBuilder.Build();
                // An alert already in the list keeps its entry's LastCheck, so rebuilding does not
                // reset its schedule. Otherwise, when suppressed, a missing or earlier LastCheck
                // gives SuppressedUntil: LastCheck 10:00 with SuppressedUntil 10:30 yields 10:30,
                // while LastCheck 10:45 yields 10:45. Unsuppressed alerts use LastCheck, or now if
                // never checked.
                DateTime? nextCheck = current != null
                    ? current.LastCheck
                    : (activity.SuppressedUntil.HasValue
                        ? (activity.LastCheck == null || activity.LastCheck < activity.SuppressedUntil)
                            ? activity.SuppressedUntil
                            : activity.LastCheck
                        : activity.LastCheck ?? now);
                AlertRawConfiguration config = new(
                    alert.Title,
                    alert.Having,
                    alert.SignalExpression,
                    description,
                    alert.DataSource,
                    owner?.Id,
                    owner?.Username,
                    alert.NotificationLevel,
                    alert.NotificationProperties);
                string queryString = AlertQueryBuilder.BuildAlertSqlQuery(alert);
                ContributingEventQueryTemplate contributingEventQueryTemplate = new(alert.Where, alert.TimeGrouping, alert.GroupBy);
                // Each channel goes through Clone before being handed to the entry.
                newOrUpdated = new(scheduleImmediately ? null : nextCheck, alert.Id, queryString, indexExpression, combinedFilters, alert.TimeGrouping, alert.SuppressionTime,
                    alert.NotificationChannels.Select(c => c.Clone()), config, contributingEventQueryTemplate);

                if (current == null)
                {
                    // A new collection is built for both the add and the replace, keeping the
                    // replace-not-mutate rule for readers such as CheckAlerts.
                    _activeAlerts = [.. _activeAlerts, newOrUpdated];
                }
                else
                {
                    _activeAlerts = _activeAlerts.Select(a => a == current ? newOrUpdated : a).ToArray();
                }
            }
        }
    }

    public void RemoveActiveAlert(Alert alert)
    {
        RemoveActiveAlert(alert.Id);
    }

    void RemoveActiveAlert(string alertId)
    {
        _log.Information("Removing active alert {AlertId}", alertId);
        using (_sync.EnterScope())
        {
            _activeAlerts = _activeAlerts.Where(a => a.AlertId != alertId).ToArray();
        }
    }

    /// <summary>
    /// Loads the stored alert; if it no longer exists the entry is dropped, otherwise it is rebuilt
    /// through TryUpdateActiveAlert so a failure removes the alert instead of propagating.
    /// </summary>
    public void ReloadActiveAlert(string alertId)
    {
        if (alertId == null)
            throw new ArgumentNullException(nameof(alertId));

        using (_sync.EnterScope())
        {
            Alert? alert;
            using (DocumentSession session = _documentStore.BeginSession())
            {
                session.TryLoad(alertId, out alert);
            }

            if (alert == null)
            {
                RemoveActiveAlert(alertId);
                return;
            }

            TryUpdateActiveAlert(alert);
        }
    }

    /// <summary>
    /// Reads every stored alert owned by the user, not only active ones, so a change to the owner
    /// can both restore and remove alerts.
    /// </summary>
    public void UpdateActiveAlerts(User user)
    {
        _log.Information("Updating active alerts for owner {UserId}", user.Id);

        using (_sync.EnterScope())
        {
            Alert[] alerts;
            using (DocumentSession session = _documentStore.BeginSession())
            {
                alerts = session.LoadAll<Alert>()
                    .Where(a => a.OwnerId == user.Id)
                    .ToArray();
            }
            foreach (Alert a in alerts)
                TryUpdateActiveAlert(a);
        }
    }

    public void UpdateActiveAlerts(Data.Signals.Signal signal)
    {
        _log.Information("Updating active alerts using signal {SignalId}", signal.Id);

        // Only active alerts whose signal expression references this signal are rebuilt; alerts
        // missing from the list are not considered.
        UpdateActiveAlerts(a => a.RawConfiguration.SignalExpression != null && a.RawConfiguration.SignalExpression.References(signal.Id));
    }

    void UpdateActiveAlerts(Func<AlertProcessorEntry, bool> predicate)
    {
        using (_sync.EnterScope())
        {
            // The query is lazy and runs inside the session below, still under _sync; Distinct
            // keeps an alert from being loaded twice.
            var matchingAlertIds = _activeAlerts
                .Where(predicate)
                .Select(a => a.AlertId)
                .Distinct();

            Alert[] alerts;
            using (DocumentSession session = _documentStore.BeginSession())
            {
                alerts = matchingAlertIds.Select(session.Load<Alert>).ToArray();
            }

            foreach (Alert alert in alerts)
                TryUpdateActiveAlert(alert);
        }
    }

    /// <summary>
    /// Any exception while building the entry is logged and the alert is removed, so one bad alert
    /// cannot stop a batch update or startup.
    /// </summary>
    void TryUpdateActiveAlert(Alert alert, bool loading = false)
    {
        try
        {
            UpdateActiveAlert(alert, loading);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Could not load alert {AlertId}; the alert will not be checked", alert.Id);
            RemoveActiveAlert(alert);
        }
    }

    void Run(CancellationToken cancel)
    {
        // So that tests can make their first sync check before the thread gets rolling.
        using (_sync.EnterScope())
        {
            Dictionary<string, Alert> alerts;
            using (DocumentSession session = _documentStore.BeginSession())
            {
                // Activity documents for alert ids absent from this dictionary are deleted here,
                // before any entry is built.
                alerts = session.LoadAll<Alert>().ToDictionary(a => a.Id, a => a);
                foreach (AlertActivity activity in session.LoadAll<AlertActivity>())
                {
                    if (!alerts.ContainsKey(activity.AlertId))
                        session.Remove<AlertActivity>(activity.Id);
                }
            }

            foreach (Alert alert in alerts.Values)
            {
                // Disabled alerts are only logged; UpdateActiveAlert would remove them anyway, but
                // this skips the owner and filter work.
                if (alert.IsDisabled)
                    Log.Debug("Alert {AlertId} is disabled; skipping", alert.Id);
                else
                    TryUpdateActiveAlert(alert, true);
            }
        }
        // Give integration tests time to disable and set up the alert.
        for (int i = 0; i < 300; ++i)
        {
            if (cancel.IsCancellationRequested)
                break;
            _clock.Sleep(100);
        }
        _testIsStarted = true;

        while (!cancel.IsCancellationRequested)
        {
            try
            {
                // Exceptions from a pass are logged and the loop carries on, so one failing pass
                // does not end alert checking.
                CheckAlerts(cancel);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unhandled exception raised while checking alerts");
            }

            if (!cancel.IsCancellationRequested)
                _clock.Sleep(1000);
        }
    }

    void CheckAlerts(CancellationToken cancel)
    {
        IReadOnlyList<AlertProcessorEntry> snapshot;
        using (_sync.EnterScope())
        {
            // Only the reference is copied under the lock; updates during the pass replace
            // _activeAlerts and are seen on the next pass, and an entry removed mid-pass may still
            // be checked once.
            snapshot = _activeAlerts;
        }

        foreach (AlertProcessorEntry a in snapshot)
        {
            if (cancel.IsCancellationRequested)
                return;
            
            CheckAlert(a, cancel);
        }
    }

    void CheckAlert(AlertProcessorEntry entry, CancellationToken cancel)
    {
        DateTime now = _clock.UtcNow;
        // Only when the entry reports a check is due does it produce the range; rangeStart and
        // rangeEnd are then read with .Value below.
        if (entry.TryBeginCheck(now, out DateTime? rangeStart, out DateTime? rangeEnd))
        {
            using var timer = ServerMetrics.AlertCheckDuration.StartTimer(new(false, null));
            try
            {
                _log.Debug("Check is due for alert {ActiveAlert}", entry);

                // Run detection using its own cancellation token, so that it won't be blocked by notification sending.
                Stopwatch detectionStopwatch = Stopwatch.StartNew();
                // The query is run through the worker pool under the owner's id.
                QueryResult result = _workerPool.Advertise($"Check alert `{entry.RawConfiguration.FullTitle}`", c =>
                {
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(c, cancel);
                    timeoutCts.CancelAfter(AlertCheckQueryTimeout);
                    return _dataStore.Query(entry.QueryWithCondition, new DateTimeRangeBounds(rangeStart!.Value, rangeEnd!.Value),
                        entry.CombinedFilters, entry.IndexExpression, cancel: timeoutCts.Token);
                },
                entry.RawConfiguration.OwnerId);
                detectionStopwatch.Stop();

                // Slow detections over 60 seconds are logged but still processed normally.
                if (detectionStopwatch.Elapsed > TimeSpan.FromSeconds(60))
                    _log.Warning("Alert {AlertId} detection processing took {Elapsed:0} ms", entry.AlertId, detectionStopwatch.ElapsedMilliseconds);

                if (result.HasErrors)
                {
                    timer.Fail(ErrorTypes.QueryExecutionFailure);
                    _log.Warning("Alert {AlertId} failed; query {Sql} over applied signals and filters produced errors {Errors}", entry.AlertId, entry.QueryWithCondition, result.Errors);

                    // Suppression starts from the clock after the query, while PersistState
                    // records the check time read before it.
                    DateTime suppressionTimeout = entry.BeginSuppression(_clock.UtcNow);
                    PersistState(entry.AlertId, now, suppressedUntil: suppressionTimeout, failures: result.Errors);

                    foreach (NotificationChannel c in entry.NotificationChannels)
                        _alertNotifier.DispatchAlertFailureNotification(c, now, entry, rangeStart.Value, rangeEnd.Value, result.Errors, suppressionTimeout);
                }
                else if (result.Slices == null)
                {
                    // Thrown into the catch below, which records it as an internal error with
                    // suppression but no notification.
                    throw new InvalidOperationException("Expected a time slice result set.");
                }
                else if (result.Slices.Any(sl => sl.Rowset.Length != 0))
                {
                    timer.Attributes = timer.Attributes with { Triggered = true };
                    
                    _log.Information("Alert {AlertId} triggered; query {Sql} over applied signals and filters produced results", entry.AlertId, entry.QueryWithCondition);

                    var rawSuppressedUntil = entry.BeginSuppression(_clock.UtcNow);

                    var occurrence = new AlertOccurrence(now, new DateTimeRange(rangeStart.Value, rangeEnd.Value), entry.RawConfiguration.NotificationLevel);

                    // One notification record per channel is added to the occurrence before it is
                    // saved, and the state is saved before any notification is sent.
                    foreach (NotificationChannel c in entry.NotificationChannels)
                        occurrence.Notifications.Add(new(c.NotificationAppInstanceId));

                    PersistState(entry.AlertId, now, rawSuppressedUntil, occurrence);

                    foreach (NotificationChannel c in entry.NotificationChannels)
                    {
                        // Contributing events are queried only for Stream alerts and channels that
                        // ask for them, with the loop's token and no separate timeout.
                        QueryResult? contributingEvents = c.IncludeContributingEvents && entry.RawConfiguration.DataSource == DataSource.Stream
                            ? _dataStore.Query(entry.ContributingEventQueryTemplate.GetContributingEventsQuery(result.Slices!, (uint?)c.IncludedContributingEventLimit),
                                new DateTimeRangeBounds(rangeStart.Value, rangeEnd.Value),
                                entry.CombinedFilters,
                                entry.IndexExpression,
                                cancel: cancel)
                            : null;
                        _alertNotifier.DispatchAlertNotification(c, now, entry, rangeStart.Value, rangeEnd.Value, result, contributingEvents, rawSuppressedUntil,
                            contributingEventsFilter: entry.ContributingEventQueryTemplate.GetContributingEventsFilter(result.Slices!));
                    }
                }
                else
                {
                    // Default arguments clear suppression and failures and mark the check as not
                    // triggered.
                    PersistState(entry.AlertId, now);  // No alert triggered.
                }
            }
            catch (Exception ex)
            {
                timer.Fail(ex);
                _log.Error(ex, "Alert {AlertId} could not be processed; no error notification was sent", entry.AlertId);
                // Suppression begins here as well, so an alert that keeps throwing is not retried
                // on every pass.
                var suppressedUntil = entry.BeginSuppression(_clock.UtcNow);
                PersistState(entry.AlertId, now, suppressedUntil: suppressedUntil, failures: ["An internal error occurred."]);
            }
        }
    }

    /// <summary>
    /// Overwrites the last-check fields on the alert's activity document; if that document cannot
    /// be loaded nothing is saved. Null arguments clear the matching fields.
    /// </summary>
    void PersistState(string alertId, DateTime checkTime, DateTime? suppressedUntil = null, AlertOccurrence? occurrence = null, string[]? failures = null)
    {
        using DocumentSession session = _documentStore.BeginSession();
        if (session.TryLoad(AlertActivity.ActivityIdForAlert(alertId), out AlertActivity? activity))
        {
            activity.LastCheck = checkTime;
            activity.LastCheckTriggered = occurrence != null;
            activity.LastCheckFailures = failures;
            activity.SuppressedUntil = suppressedUntil;

            if (occurrence != null)
            {
                activity.TotalOccurrences++;

                // Newest first, keeping at most five: with five stored and a new one inserted,
                // index 5 is the oldest, its DetectedAt becomes LastEarlierOccurrence, and it is
                // removed.
                activity.RecentOccurrences.Insert(0, occurrence);
                if (activity.RecentOccurrences.Count > 5)
                {
                    activity.LastEarlierOccurrence = activity.RecentOccurrences[5].DetectedAt;
                    activity.RecentOccurrences.RemoveRange(5, activity.RecentOccurrences.Count - 5);
                }

                activity.RecentOccurrenceRanges.Insert(0, occurrence.Range());
                DateTime maxAge = _clock.UtcNow.AddDays(-1);
                // Ranges whose detection range ended more than a day before now are dropped,
                // whatever their count.
                activity.RecentOccurrenceRanges.RemoveAll(r => r.DetectedOverRange.End < maxAge);
            }

            session.Store(activity);
        }
    }

    public void Dispose()
    {
        // Only informs the state guard; the run loop is stopped by Deactivate, not here.
        _guard.OnDisposed();
    }
}
