/*
 * Tracks abandoned *.junk files beside the event stream, reports them as a status message once
 * they total at least 1 GiB, and deletes those seen for over three days. CheckNow decides under
 * the lock whether a scan is due and takes the current map. It then scans and deletes outside the
 * lock and stores the new map under the lock again. Each file keeps the instant it was first seen
 * and a count of failed deletions, carried from scan to scan. The _checkRunning flag makes
 * overlapping calls return at once.
 */
using Seq.Diagnostics.Status;
using Serilog.Events;
using Seq.Engine.Time;
using Serilog;
using SerilogTracing;
using SerilogLog = Serilog.Log;
using System.Diagnostics.CodeAnalysis;

namespace Seq.Features.DiskStorage;

class JunkFileDetector : ISystemStatusMessageProvider
{
    static readonly ILogger Log = SerilogLog.ForContext<JunkFileDetector>();

    static readonly TimeSpan NotTooMuchJunkPresentInterval = TimeSpan.FromHours(1);
    static readonly TimeSpan TooMuchJunkPresentInterval = TimeSpan.FromMinutes(1);

    static readonly TimeSpan AutomaticDeletionAge = TimeSpan.FromDays(3);
    const long ReportingThresholdBytes = 1024L*1024*1024;

    const int MaxDeletionAttempts = 3;
    /// <summary>
    /// ObservedAt is when a scan first saw the file, not a filesystem timestamp; DeletionAttempts
    /// counts failed deletes and is capped by MaxDeletionAttempts.
    /// </summary>
    readonly record struct JunkFile(long Bytes, Instant ObservedAt, int DeletionAttempts);

    IClock _clock;
    string _streamPath;

    readonly Lock _sync;
    Instant _lastCheck;
    IReadOnlyDictionary<string, JunkFile> _junk;
    bool _checkRunning;

    public JunkFileDetector(IClock clock, string streamPath)
    {
        _clock = clock;
        _streamPath = streamPath;
        _sync = new Lock();
        // Starting at now means the first scan waits a full hour, because the map is empty and
        // cannot reach the byte threshold that allows the one-minute rate.
        _lastCheck = _clock.MonotonicNow;
        _junk = new Dictionary<string, JunkFile>();
    }

    public void CheckNow()
    {
        IReadOnlyDictionary<string, JunkFile> junk;
        using (_sync.EnterScope())
        {
            if (_checkRunning)
                return;

            var sinceLastCheck = _clock.MonotonicNow.Subtract(_lastCheck);

            // Scans run hourly, or every minute while known junk reaches 1 GiB. For example, 5
            // minutes after the last check with 1.2 GiB known, a scan runs; with 0.5 GiB it waits
            // until the hour is up.
            if (sinceLastCheck < NotTooMuchJunkPresentInterval)
            {
                // A check has been run recently, but we'll be running every minute in this state.
                if (sinceLastCheck < TooMuchJunkPresentInterval ||
                    ComputeTotalJunkBytes(_junk, _clock.MonotonicNow) < ReportingThresholdBytes)
                {
                    return;
                }
            }

            _checkRunning = true;
            _lastCheck = _clock.MonotonicNow;
            // The map is only replaced under the lock, never changed in place once stored, so this
            // reference can be read outside the lock.
            junk = _junk;
        }

        // If detection hasn't completed, we'll hold on to the old list of junk files.
        Dictionary<string, JunkFile>? detected = null;
        try
        {
            detected = DetectJunkFiles(_clock, _streamPath, junk);

            // Deletion starts only when files first seen more than three days ago add up to 1 GiB.
            // For example, two old 400 MiB files (800 MiB) stay; a third makes 1200 MiB, and all
            // three become eligible.
            var dorthreshold = _clock.MonotonicNow.Subtract(AutomaticDeletionAge);
            var old = ComputeTotalJunkBytes(detected, dorthreshold);
            if (old >= ReportingThresholdBytes)
            {
                DeleteOldJunk(detected, dorthreshold);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Junk file detection or removal failed");
        }
        finally
        {
            using (_sync.EnterScope())
            {
                // The previous list is still detected junk, so we need to keep it
                // if we failed to detect junk on this run.
                _junk = detected ?? junk;

                _checkRunning = false;
            }
        }
    }

    static void DeleteOldJunk(Dictionary<string, JunkFile> detected, Instant observedBefore)
    {
        // ToList copies the eligible entries first because the loop removes from and updates
        // detected. A file that has failed three times is skipped from then on but stays in the
        // map.
        var eligibleForDeletion =
            detected
                .Where(kvp => kvp.Value.ObservedAt < observedBefore && kvp.Value.DeletionAttempts < MaxDeletionAttempts)
                .ToList();

        foreach (var (filename, detail) in eligibleForDeletion)
        {
            var deleted = AttemptJunkFileDeletion(filename, detail);
            if (deleted)
            {
                detected.Remove(filename);
            }
            else
            {
                // A failure replaces the entry with an incremented count and keeps its ObservedAt.
                detected[filename] = detail with { DeletionAttempts = detail.DeletionAttempts + 1 };
            }
        }
    }

    static bool AttemptJunkFileDeletion(string filename, JunkFile detail)
    {
        // The guard limits deletion to .junk paths; the exception escapes DeleteOldJunk and is
        // logged by CheckNow.
        if (!filename.EndsWith(".junk"))
            throw new ArgumentException("Only `.junk` files can be deleted.");

        // Each attempt is traced as an activity; a failure completes it at Error level and returns
        // false rather than throwing.
        using var activity = Log.StartActivity("Delete junk file {JunkFilename} ({JunkFileSize} bytes)", filename, detail.Bytes);
        try
        {
            activity.AddProperty("Attempt", detail.DeletionAttempts + 1);
            File.Delete(filename);
            return true;
        }
        catch (Exception ex)
        {
            activity.Complete(LogEventLevel.Error, ex);
            return false;
        }
    }

    static Dictionary<string, JunkFile> DetectJunkFiles(IClock clock, string streamPath, IReadOnlyDictionary<string, JunkFile> previous)
    {
        var result = new Dictionary<string, JunkFile>();
        var streamDir = Path.GetDirectoryName(streamPath);
        foreach (var filename in Directory.EnumerateFiles(streamDir!, "*.junk"))
        {
            // Known files keep their first-seen instant and attempt count. Files no longer on disk
            // drop out, because only enumerated names are copied.
            if (previous.TryGetValue(filename, out var detail))
            {
                result.Add(filename, detail);
            }
            else
            {
                try
                {
                    var fi = new FileInfo(filename);
                    result.Add(filename, new JunkFile(fi.Length, clock.MonotonicNow, 0));
                    Log.Information("Identified new junk file {JunkFile} ({JunkFileSize} bytes)", filename, fi.Length);
                }
                catch
                {
                    // Most likely picked up an in-flight delete.
                }
            }
        }
        return result;
    }

    static long ComputeTotalJunkBytes(IReadOnlyDictionary<string, JunkFile> junk, Instant observedBefore)
    {
        // Sums only entries first seen strictly before the given instant; passing the current
        // instant counts every entry seen earlier.
        return junk.Where(kv => kv.Value.ObservedAt < observedBefore).Sum(kv => kv.Value.Bytes);
    }

    public string Name => "Junk file detector";

    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        using (_sync.EnterScope())
        {
            var totalBytes = ComputeTotalJunkBytes(_junk, _clock.MonotonicNow);
            if (totalBytes < ReportingThresholdBytes)
            {
                systemStatusMessage = null;
                return false;
            }

            // Integer division drops the fraction, so 1.5 GiB shows as "1536.0 MB".
            systemStatusMessage = new SystemStatusMessage(LogEventLevel.Information,
                $"{totalBytes / (1024 * 1024):0.0} MB of abandoned temporary files (*.junk) are present on local storage. " +
                $"These will be automatically deleted {AutomaticDeletionAge.TotalDays:0} days from detection.");
            return true;
        }
    }
}
