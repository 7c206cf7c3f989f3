/*
 * Tracks license compliance in memory. Refresh loads the stored server license text and parses it,
 * treating a missing text as the free Individual license. It then runs checks in order, and the
 * first failure sets an error message that makes IsValid false. Properties, the diagnostic report
 * and status messages read this cached state under one lock. Usage30SPlus counts status checks.
 * For the complimentary single-user license with authentication off, a rate above seven per minute
 * opens a five-minute window in which the instance is treated as overused and Refresh reports an
 * error showing the time left.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Seq.Cluster;
using Seq.Engine.Diagnostics.Counters;
using Seq.Diagnostics.Reports;
using Seq.Diagnostics.Status;
using Seq.Engine;
using Seq.Engine.Events;
using Seq.Engine.Time;
using Seq.Features.Audit;
using Seq.Features.Settings;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Serilog;
using Seq.Data.License;
using Seq.Data.Users;

namespace Seq.Features.Licensing;

class LicenseStatusTracker : ISystemStatusMessageProvider, ISubscriptionStatus, IDiagnosticReporter
{
    /// <summary>
    /// The comparison is strictly greater-than, so exactly seven checks per minute are still
    /// allowed.
    /// </summary>
    const int MaxSingleUserStatusChecksPerMinuteError = 7;
    /// <summary>
    /// Once opened, the overuse window lasts this long from the moment the rate was exceeded.
    /// </summary>
    static readonly TimeSpan UsageStatusDuration = TimeSpan.FromMinutes(5);

    readonly ILogger _log = Log.ForContext<LicenseStatusTracker>();
    readonly DocumentStore _documentStore;
    readonly ISeqNode _seqNode;
    readonly IClock _clock;
    readonly SystemSettings _settings;
    readonly IAuditLog _auditLog;
    readonly IEventStoreDiagnostics _eventStoreDiagnostics;
    /// <summary>
    /// Guards _license, _error, _isOverused and _singleUserUsageStatusUntil. Properties that call
    /// other locked properties, and Usage30SPlus calling Refresh, enter it again on the same
    /// thread, which System.Threading.Lock permits.
    /// </summary>
    readonly Lock _lock = new();
    /// <summary>
    /// Null when no license text is stored or when parsing failed in Refresh.
    /// </summary>
    SeqLicense? _license;
    /// <summary>
    /// Message from the first failing check in Refresh; non-null makes IsValid false and is
    /// returned by StatusDescription.
    /// </summary>
    string? _error;
    bool _isOverused;
    /// <summary>
    /// Updated in Usage30SPlus before the lock is taken, and read inside it to decide overuse.
    /// </summary>
    readonly RateCounter _statusChecks = new();
    /// <summary>
    /// Monotonic instant until which the single-user overuse window stays open. It starts at the
    /// current time, so the window begins closed.
    /// </summary>
    Instant _singleUserUsageStatusUntil;

    public LicenseStatusTracker(DocumentStore documentStore, ISeqNode seqNode, IClock clock, SystemSettings settings, IAuditLog auditLog, IEventStoreDiagnostics eventStoreDiagnostics)
    {
        _documentStore = documentStore;
        _seqNode = seqNode;
        _clock = clock;
        _settings = settings;
        _auditLog = auditLog;
        _eventStoreDiagnostics = eventStoreDiagnostics;

        _singleUserUsageStatusUntil = _clock.MonotonicNow;
        
        // Computes status immediately, so every property reflects the stored license as soon as
        // construction finishes.
        Refresh();
    }

    public bool IsValid
    {
        get
        {
            using var _ = _lock.EnterScope();
            return _error == null && !_isOverused;
        }
    }

    public string? StatusDescription
    {
        get
        {
            using var _ = _lock.EnterScope();
            
            if (_error != null)
                return _error;
                
            if (_license == null)
                return "You're using the free Individual license.";
        
            if (LicenseStatus.IsExpiringSoon(_license))
            {
                var remaining = _license.ValidToUtc!.Value - DateTime.UtcNow;
                // Example: 36 hours remaining is under two days and reads "less than a day."; 5
                // days 20 hours truncates to "5 days.".
                return "The license will expire in " + (remaining < TimeSpan.FromDays(2) ? "less than a day." : $"{(int)remaining.TotalDays} days.");
            }

            if (LicenseStatus.IsPerpetualUnsupported(_license, DateTime.UtcNow))
                return "The license is valid but the included maintenance period has expired. Priority email support is unavailable, and no new features, bug fixes, or security updates can be applied until the license is renewed.";

            // A perpetual license gets the renewal prompt only while CanRenewOnlineNow holds;
            // otherwise it falls through to plain validity.
            if (LicenseStatus.IsPerpetual(_license) && CanRenewOnlineNow)
                return "The license is valid but the included maintenance period will expire soon. Renew now to ensure uninterrupted access to priority email support, new features, bug fixes, and security updates.";
        
            return "The license is valid.";
        }
    }

    public bool IsComplimentarySingleUser
    {
        get
        {
            using var _ = _lock.EnterScope();
            return LicenseStatus.IsComplimentarySingleUser(_license);
        }
    }

    public int? LicensedUsers
    {
        get
        {
            using var _ = _lock.EnterScope();
            return LicenseStatus.LicensedUsers(_license);
        }
    }

    public bool IsWarning
    {
        get
        {
            using var _ = _lock.EnterScope();
            return LicenseStatus.IsTrial(_license) && LicenseStatus.IsExpiringSoon(_license);
        }
    }

    bool IsExpiringSoon
    {
        get
        {
            using var _ = _lock.EnterScope();
            // Also requires IsValid, so a license that already fails a check is not reported as
            // merely expiring soon.
            return IsValid && LicenseStatus.IsExpiringSoon(_license);
        }
    }

    bool IsSupported
    {
        get
        {
            using var _ = _lock.EnterScope();
            return LicenseStatus.IsSupported(_license);
        }
    }

    public bool CanRenewOnlineNow
    {
        get
        {
            using var _ = _lock.EnterScope();
            // Complimentary and trial licenses are never offered online renewal, even when they
            // are near expiry.
            return !LicenseStatus.IsComplimentarySingleUser(_license)
                   && !LicenseStatus.IsTrial(_license)
                   && (LicenseStatus.IsApproachingSupportRenewal(_license) || LicenseStatus.IsExpiringSoon(_license));
        }
    }

    /// <summary>
    /// When the license is not a subscription, all outputs take their defaults and the method
    /// returns false.
    /// </summary>
    public bool IsSubscription([MaybeNullWhen(false)] out string? subscriptionId, out DateTime validTo, out int? users)
    {
        using var _ = _lock.EnterScope();
        
        if (LicenseStatus.IsSubscription(_license))
        {
            subscriptionId = _license!.SubscriptionId;
            validTo = _license.ValidToUtc!.Value;
            users = _license.LicensedUsers;
            return true;
        }
            
        subscriptionId = null;
        validTo = default;
        users = null;
        return false;
    }

    public bool Clustered
    {
        get
        {
            using var _ = _lock.EnterScope();
            return LicenseStatus.IncludesClustering(_license);
        }
    }

    public int? StorageLimitGigabytes
    {
        get
        {
            using var _ = _lock.EnterScope();
            return LicenseStatus.StorageLimitGigabytes(_license);
        }
    }
    
    /// <summary>
    /// Returns true while the overuse window is open, and sets _isOverused there if the rate is
    /// still high. Once the window has elapsed it clears the flag. If the rate is high at that
    /// point, it opens a new window and returns true without setting the flag yet. Example: the
    /// rate is 9/min and the window is closed; the window becomes now+5 minutes and the result is
    /// true, and a later call within the window sets _isOverused.
    /// </summary>
    bool MayBeOverused()
    {
        using var _ = _lock.EnterScope();

        if (LicenseStatus.IsComplimentarySingleUser(_license) && !_settings.Current.IsAuthenticationEnabled)
        {
            if (_singleUserUsageStatusUntil > _clock.MonotonicNow)
            {
                if (_statusChecks.RatePerMinute > MaxSingleUserStatusChecksPerMinuteError)
                    _isOverused = true;

                return true;
            }

            _isOverused = false;

            if (_statusChecks.RatePerMinute > MaxSingleUserStatusChecksPerMinuteError)
            {
                // Hold off for a while; otherwise we'll blink the `error` status while closing the multiple tabs being
                // used to troubleshoot.
                _singleUserUsageStatusUntil = _clock.MonotonicNow.Add(UsageStatusDuration);
                return true;
            }
        }
        else
        {
            _isOverused = false;
        }

        return false;
    }

    public void Refresh()
    {
        using var _ = _lock.EnterScope();
        
        // Resetting first ensures a stale error or license does not survive. Each early return
        // leaves the fields not yet set at these reset values.
        _license = null;
        _error = null;
        _isOverused = false;

        try
        {
            using var session = _documentStore.BeginSession();
            
            var license = session.Load<Data.License.License>(Data.License.License.ServerLicenseId);

            // If the storage queries fail, both counts stay 0, so the storage and metric limit
            // checks below do not fail on that refresh.
            long storageBytes = 0;
            long metricSamples = 0;
            
            try
            {
                storageBytes = _eventStoreDiagnostics.QueryStorageBytes(CancellationToken.None);
                metricSamples = _eventStoreDiagnostics.QueryMetricsSampleCount(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to query storage to check license conditions");
            }
            
            // With no license text, the free Individual checks run against a null license, and the
            // shared checks below also receive null.
            if (license.LicenseText == null)
            {
                // The remaining time is read before MayBeOverused can push the window forward. On
                // the call that first opens the window, untilTimeout is still zero or negative, so
                // no error is set yet.
                var untilTimeout = _singleUserUsageStatusUntil.Subtract(_clock.MonotonicNow);
                if (MayBeOverused() && untilTimeout > TimeSpan.Zero)
                {
                    // Formatted as minutes and seconds; for example, 3 minutes 7 seconds left
                    // shows as "03:07".
                    var remaining = untilTimeout.ToString(@"mm\:ss");
                    _error = "The Individual license only permits one user to access Seq, but multiple unauthenticated sessions are open. " +
                             "Please set an administrator password to re-enable queries, or close additional tabs and wait " + remaining + ".";
                    return;
                }
            
                // Every stored user account counts here, so a second account fails the free
                // license even if it is not signed in.
                var singleUser = session.UnsafeEnumerate<User>().Count();
                if (singleUser > 1)
                {
                    _error = $"The Individual license provides only one user, while {singleUser} user accounts are in use.";
                    return;
                }

                if (LicenseStatus.IsOverStorageLimit(null, storageBytes))
                {
                    _error = (LicenseStatus.StorageOverGigabytes(null, storageBytes) == 0 ? "Storage limit exceeded." : $"Storage limit of {50} GB exceeded by {LicenseStatus.StorageOverGigabytes(null, storageBytes)} GB") + ". Consider setting a `stream` retention policy to remove unnecessary data.";
                    return;
                }

                if (LicenseStatus.IsOverMetricSampleLimit(null, metricSamples))
                {
                    var limit = LicenseStatus.MetricSampleLimit(null) ?? throw new InvalidOperationException("Expected limit.");
                    // Example: limit 1,000,000 and 1,250,000 samples gives "exceeded by 250000
                    // (25% over limit)", with the percentage rounded to a whole number.
                    _error = $"Metric samples limit of {limit} exceeded by {metricSamples - limit} ({Math.Round(100d * (metricSamples - limit) / limit, 0)}% over limit). Consider setting a `series` retention policy to remove old metrics.";
                    return;
                }
            }
            else
            {
                // A parse or validation failure throws, and the catch below records it as "The
                // license is invalid" with _license set back to null.
                _license = LicenseParser.ParseAndValidate(license.LicenseText);
            }
            
            // Runs for both free and parsed licenses, since the free path reaches here when none
            // of its checks failed.
            if (!LicenseStatus.CoversCurrentBuild(_license))
            {
                _error = $"The license includes updates until {_license?.UpgradeUntilUtc}, but this Seq release is dated {Program.BuildTimestamp}.";
                return;
            }
            
            if (LicenseStatus.HasExpired(_license))
            {
                _error = LicenseStatus.IsSubscription(_license)
                    ? "You need to renew your subscription to continue using Seq."
                    : "The trial has expired; please purchase a license or downgrade to continue using Seq.";
                return;
            }

            var users = LicenseStatus.LicensedUsers(_license);
            // A null user limit skips counting accounts altogether.
            if (users != null)
            {
                var user = session.UnsafeEnumerate<User>().Count();
                if (user > users)
                {
                    _error = $"The license provides for a maximum of {users} users, while {user} are in use.";
                    return;
                }
            }

            // The storage check runs only when the parsed license states a storage limit.
            if (_license?.StorageLimitGigabytes != null && LicenseStatus.IsOverStorageLimit(_license, storageBytes))
            {
                _error = (LicenseStatus.StorageOverGigabytes(_license, storageBytes) == 0 ? "Storage limit exceeded." : $"Storage limit of {_license.StorageLimitGigabytes}GB exceeded by {LicenseStatus.StorageOverGigabytes(_license, storageBytes)}GB") + ". Consider setting a retention policy to remove unnecessary data.";
                return;
            }
            
            if (LicenseStatus.IsOverMetricSampleLimit(_license, metricSamples))
            {
                var limit = LicenseStatus.MetricSampleLimit(_license) ?? throw new InvalidOperationException("Expected limit.");
                _error = $"Metric samples limit of {limit} exceeded by {metricSamples - limit} ({Math.Round(100d * (metricSamples - limit) / limit, 0)}% over limit). Consider setting a `series` retention policy to remove old metrics.";
                return;
            }

            if (!LicenseStatus.IncludesClustering(_license))
            {
                // Counts nodes reported by the node, and fails when more than one exists without
                // clustering in the license.
                var clustered = _seqNode.GetNodeInfo().Count();
                if (clustered > 1)
                {
                    _error = $"The license does not support high availability clustering, but {clustered} nodes are configured.";
                    return;
                }
            }

            // Auditing is checked before SCIM, so with both enabled only the auditing message is
            // shown.
            if (!LicenseStatus.IncludesDatacenterFeatures(_license))
            {
                if (_auditLog.IsEnabled)
                {
                    _error = "The license does not support auditing, but auditing is enabled.";
                    return;
                }

                if (_settings.Current.ScimEnabled)
                {
                    _error = "The license does not support SCIM provisioning, but SCIM is enabled.";
                    return;
                }                
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to refresh server license status");
            _license = null;
            _error = "The license is invalid: " + ex.Message;
            return;
        }
    }
    
    /// <summary>
    /// Inside an open window, the first time the rate exceeds seven per minute, this sets
    /// _isOverused and refreshes so the error appears. When the window has closed and the rate has
    /// fallen to seven or fewer, it clears a previously set flag and refreshes so the error goes
    /// away. When the window has closed but the rate is still high, it opens a new five-minute
    /// window without refreshing.
    /// </summary>
    public void Usage30SPlus()
    {
        _statusChecks.Measure(1);
        
        using var _ = _lock.EnterScope();

        // Overuse only applies to the complimentary single-user license with authentication
        // disabled; in every other case the flag is simply cleared.
        if (LicenseStatus.IsComplimentarySingleUser(_license) && !_settings.Current.IsAuthenticationEnabled)
        {
            if (_singleUserUsageStatusUntil > _clock.MonotonicNow)
            {
                if (!_isOverused && _statusChecks.RatePerMinute > MaxSingleUserStatusChecksPerMinuteError)
                {
                    _isOverused = true;
                    Refresh();
                }
                return;
            }

            if (_statusChecks.RatePerMinute <= MaxSingleUserStatusChecksPerMinuteError)
            {
                if (_isOverused)
                {
                    _isOverused = false;
                    Refresh();
                }
                return;
            }

            _singleUserUsageStatusUntil = _clock.MonotonicNow.Add(UsageStatusDuration);
        }
        else
        {
            _isOverused = false;
        }
    }

    /// <summary>
    /// Writes null serial and upgrade date when no license is parsed, since both use
    /// null-conditional access.
    /// </summary>
    public void Report(DiagnosticReport report)
    {
        using var _ = _lock.EnterScope();
        
        using var section = report.BeginDataSection("License Features");

        section.WriteData("Serial Number", _license?.Serial);
        section.WriteData("Licensed User Count", LicensedUsers);
        section.WriteData("Upgrade Until", _license?.UpgradeUntilUtc.ToString("o"));
    }

    string ISystemStatusMessageProvider.Name => "Licensing";

    /// <summary>
    /// Messages are chosen in priority order: overuse first, then subscription renewal or
    /// maintenance expiry, then approaching storage and metric limits. Only the first matching
    /// message is returned.
    /// </summary>
    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        using var _ = _lock.EnterScope();

        if (MayBeOverused())
        {
            systemStatusMessage = new SystemStatusMessage(
                Serilog.Events.LogEventLevel.Warning,
                "Multiple concurrent sessions are active on this single-user Seq instance. To maintain compliance with Seq's terms of use, please ensure access is limited to a single person, or purchase an appropriate license from the Seq website."
            );
            return true;                
        }
        
        // For subscriptions, the method returns after the renewal checks, so subscriptions never
        // get the storage or metric warnings below.
        if (IsSubscription(out var _, out var _, out var _))
        {
            if (!IsSupported)
            {
                systemStatusMessage = new SystemStatusMessage(
                    Serilog.Events.LogEventLevel.Error,
                    "Your Seq subscription needs to be renewed now. Check the license settings page for further information."
                );
                return true;
            }

            if (IsExpiringSoon)
            {
                systemStatusMessage = new SystemStatusMessage(
                    Serilog.Events.LogEventLevel.Information,
                    "Your Seq subscription will soon need to be renewed. Check the license settings page for further information."
                );
                return true;
            }

            systemStatusMessage = null;
            return false;
        }
        else
        {
            if (IsValid && !IsSupported)
            {
                systemStatusMessage = new SystemStatusMessage(
                    Serilog.Events.LogEventLevel.Information,
                    "The maintenance period on this Seq instance has expired. To continue receiving support and upgrades, please update the license."
                );
                return true;
            }                
        }

        // Storage bytes and metric samples are queried afresh on each call rather than taken from
        // the last Refresh.
        if (LicenseStatus.IsApproachingStorageLimit(_license, _eventStoreDiagnostics.QueryStorageBytes(CancellationToken.None)))
        {
            systemStatusMessage = new SystemStatusMessage(
                Serilog.Events.LogEventLevel.Warning,
                $"Approaching storage limit of {LicenseStatus.StorageLimitGigabytes(_license)} GB. Consider setting a `stream` retention policy to remove unnecessary data."
            );
            return true;
        }
        
        if (LicenseStatus.IsApproachingMetricSampleLimit(_license, _eventStoreDiagnostics.QueryMetricsSampleCount(CancellationToken.None)))
        {
            systemStatusMessage = new SystemStatusMessage(
                Serilog.Events.LogEventLevel.Warning,
                $"Approaching metric sample limit of {LicenseStatus.MetricSampleLimit(_license)}. Consider setting a `series` retention policy to remove old data."
            );
            return true;
        }

        systemStatusMessage = null;
        return false;
    }
}
