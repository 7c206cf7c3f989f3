/*
 * Tracks "*.junk" files in the directory that holds the stream path, recording each file's size
 * and the monotonic time it was first seen. When the files first seen more than three days ago
 * total at least 1 GiB, those files are deleted. CheckNow is rate-limited: it scans hourly, but as
 * often as every minute while tracked junk of at least 1 GiB is present. A lock guards the tracked
 * map and a running flag so that scans do not overlap. Scanning and deletion run outside the lock,
 * and the resulting map then replaces the old one. The status message reports whenever tracked
 * junk reaches 1 GiB.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using SerilogTracing;
using Seq.Engine.Time;
using Seq.Diagnostics.Status;
using Serilog;
using Serilog.Events;

namespace Seq.Server.Features.DiskStorage;

class JunkFileDetector(IClock clock, string streamPath) : ISystemStatusMessageProvider
{
    const long ReportingThresholdBytes = 1073741824L;
    const int MaxDeletionAttempts = 3;
    
    public string Name => "Junk file detector";

    static readonly ILogger Log = Serilog.Log.ForContext<JunkFileDetector>();
    static readonly TimeSpan NotTooMuchJunkPresentInterval = TimeSpan.FromHours(1);
    static readonly TimeSpan TooMuchJunkPresentInterval = TimeSpan.FromMinutes(1);
    static readonly TimeSpan AutomaticDeletionAge = TimeSpan.FromDays(3);
    
    readonly Lock _sync = new();
    /// <summary>
    /// Starts at construction time, and the map starts empty, so the first scan comes an hour after
    /// construction.
    /// </summary>
    Instant _lastCheck = clock.MonotonicNow;
    IReadOnlyDictionary<string, JunkFile> _junk = new Dictionary<string, JunkFile>();
    bool _checkRunning = false;

    public void CheckNow()
    {
        IReadOnlyDictionary<string, JunkFile> previous;
        lock (_sync)
        {
            if (_checkRunning)
                return;
            
            var sinceLastCheck = clock.MonotonicNow.Subtract(_lastCheck);
            if (sinceLastCheck < NotTooMuchJunkPresentInterval)
            {
                if (sinceLastCheck < TooMuchJunkPresentInterval)
                    return;
                // Between one minute and one hour since the last scan, only at least 1 GiB of
                // tracked junk triggers a scan. After 10 minutes, 2 GiB of junk scans again, while
                // 500 MB waits for the hour.
                if (ComputeTotalJunkBytes(_junk, clock.MonotonicNow) < ReportingThresholdBytes)
                    return;       
            }
            _checkRunning = true;
            _lastCheck = clock.MonotonicNow;
            previous = _junk;
        }

        Dictionary<string, JunkFile>? detected = null;
        try
        {
            detected = DetectJunkFiles(clock, streamPath, previous);
            var observedBefore = clock.MonotonicNow.Subtract(AutomaticDeletionAge);
            // Only files first seen before the three-day cutoff count here. For example, 800 MB of
            // old junk plus 600 MB of new junk triggers no deletion.
            if (ComputeTotalJunkBytes(detected, observedBefore) >= ReportingThresholdBytes)
                DeleteOldJunk(detected, observedBefore);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Junk file detection or removal failed");
        }
        finally
        {
            lock (_sync)
            {
                // If detection throws, the previous map is kept. If deletion throws, the map keeps
                // whatever removals were made before the failure.
                _junk = detected ?? previous;
                _checkRunning = false;
            }
        }
    }

    static void DeleteOldJunk(Dictionary<string, JunkFile> detected, Instant observedBefore)
    {
        // ToList snapshots the eligible entries because the loop changes the dictionary. A deleted
        // file leaves the map. A failed deletion raises the count, so after three failures the
        // file is not retried while it stays tracked.
        foreach (var (filename, detail) in detected
                     .Where(kvp => kvp.Value.ObservedAt < observedBefore && kvp.Value.DeletionAttempts < MaxDeletionAttempts)
                     .ToList())
        {
            if (AttemptJunkFileDeletion(filename, detail))
            {
                detected.Remove(filename);
            }
            else
            {
                detected[filename] = detail with { DeletionAttempts = detail.DeletionAttempts + 1 };
            }
        }
    }

    static bool AttemptJunkFileDeletion(string filename, JunkFile detail)
    {
        // Refuses any path not ending in ".junk" before touching the file system.
        if (!filename.EndsWith(".junk"))
            throw new ArgumentException("Only `.junk` files can be deleted.");

        using var activity =  Log.StartActivity("Delete junk file {JunkFilename} ({JunkFileSize} bytes)", filename, detail.Bytes);
        
        try
        {
            // The attempt number is one-based: the first try records 1.
            activity.AddProperty("Attempt", detail.DeletionAttempts+1);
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
        
        var directory = Path.GetDirectoryName(streamPath);
        foreach (var filename in Directory.EnumerateFiles(directory!, "*.junk"))
        {
            // Known files carry over unchanged, so first-seen time and attempt count persist
            // across scans and size is read only once. Files that no longer exist drop out because
            // only listed names are added.
            if (previous.TryGetValue(filename, out var detail))
            {
                result.Add(filename, detail);
            }
            else
            {
                try
                {
                    var info = new FileInfo(filename);
                    result.Add(filename, new JunkFile(info.Length, clock.MonotonicNow, 0));
                    Log.Information("Identified new junk file {JunkFile} ({JunkFileSize} bytes)", filename, info.Length);
                }
                catch
                {
                    // Race with a concurrent delete, ignore
                }
            }
        }

        return result;
    }

    static long ComputeTotalJunkBytes(IReadOnlyDictionary<string, JunkFile> junk, Instant observedBefore) =>
        junk.Where(kv => kv.Value.ObservedAt < observedBefore)
            .Sum(kv => kv.Value.Bytes);

    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        lock (_sync)
        {
            // Files are stamped with MonotonicNow when found, so comparing against now counts
            // practically every tracked file.
            var bytes = ComputeTotalJunkBytes(_junk, clock.MonotonicNow);

            if (bytes < ReportingThresholdBytes)
            {
                systemStatusMessage = null;
                return false;
            }

            // The MB figure comes from integer division, so 1.5 GiB (1610612736 bytes) shows as
            // 1536.0 MB.
            systemStatusMessage = new SystemStatusMessage(
                LogEventLevel.Information,
                $"{bytes / 1048576L:0.0} MB of abandoned temporary files (*.junk) are present on local storage. These will be automatically deleted {AutomaticDeletionAge.TotalDays:0} days from detection.");
            return true;
        }
    }

    readonly record struct JunkFile(long Bytes, Instant ObservedAt, int DeletionAttempts);
}
