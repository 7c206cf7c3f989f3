/*
 * Runs and tracks background work, keeping each Worker in a lock-guarded list while it runs so
 * that callers can list it or cancel it by owner or principal. Advertise runs the work on the
 * calling thread, while Run and Compute schedule it on the thread pool or on a long-running
 * thread. Every worker's token derives from one root source. Stop cancels that root source and
 * polls until the list is empty, after which new work is refused. Dispose only logs a warning if
 * Stop never reached that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Seq.Engine.Workers;

public sealed class WorkerPool : IDisposable
{
    readonly Lock _sync = new();
    readonly List<Worker> _running = [];
    readonly ILogger _log = Serilog.Log.ForContext<WorkerPool>();
    readonly CancellationTokenSource _rootCancellationTokenSource = new();
    /// <summary>
    /// Set only by Stop once no work remains; afterwards every Advertise and Run throws
    /// OperationCanceledException.
    /// </summary>
    bool _stopped;
    
    /// <summary>
    /// Runs the work synchronously and returns its result or lets its exception escape. The worker
    /// is listed for cancellation only while the call lasts.
    /// </summary>
    public T Advertise<T>(
        string description,
        Func<CancellationToken, T> work,
        string? ownerUserId = null,
        bool individuallyCancellable = false,
        string? principalId = null)
    {
        var workId = Guid.NewGuid();

        _log.Debug("Advertising background work {WorkDescription} ({WorkId})", description, workId);
        var worker = new Worker(workId, DateTime.UtcNow, description, _rootCancellationTokenSource.Token, individuallyCancellable, ownerUserId, principalId);
        
        using (_sync.EnterScope())
        {
            // These checks run under the same lock that Stop uses to test for an empty list, so no
            // work can join after Stop has decided the pool is idle.
            if (_stopped)
                throw new OperationCanceledException("The worker pool is stopped.");

            if (_rootCancellationTokenSource.IsCancellationRequested)
                throw new OperationCanceledException("The worker pool is stopping.");

            _running.Add(worker);
        }
        
        try
        {
            return work(worker.CancellationToken);
        }
        finally
        {
            // Removal happens whether the work returns or throws. A caller holding an earlier
            // GetRunningWorkers snapshot may still call TryCancel on the disposed worker, and
            // TryCancel tolerates that.
            using var __ = _sync.EnterScope();
            _running.Remove(worker);
            worker.Dispose();
        }
    }
    
    /// <summary>
    /// Always propagates exceptions, so a failure faults the returned task instead of yielding a
    /// default result.
    /// </summary>
    public Task<T> Compute<T>(
        string description,
        Func<CancellationToken, T> work,
        string? ownerUserId = null,
        bool individuallyCancellable = false,
        bool longRunning = false,
        string? principalId = null) =>
        Run(description, work, ownerUserId, true, individuallyCancellable, longRunning, principalId);
    
    /// <summary>
    /// By default failures are only logged and the task completes normally.
    /// </summary>
    public Task Run(
        string description, 
        Action<CancellationToken> work,
        string? ownerUserId = null, 
        bool propagateExceptions = false, 
        bool individuallyCancellable = false, 
        bool longRunning = false,
        string? principalId = null) =>
        Run<object?>(description, ct =>
        {
            work(ct);
            return null;

        }, ownerUserId, propagateExceptions, individuallyCancellable, longRunning, principalId);
    
    private Task<T> Run<T>(
        string description,
        Func<CancellationToken, T> action,
        string? ownerUserId,
        bool propagateExceptions,
        bool individuallyCancellable,
        bool longRunning,
        string? principalId)
    {
        if (description == null) throw new ArgumentNullException(nameof(description));
        if (action == null) throw new ArgumentNullException(nameof(action));

        var workId = Guid.NewGuid();
        
        _log.Debug("Scheduling background work {WorkDescription} ({WorkId})", description, workId);

        var worker = new Worker(workId, DateTime.UtcNow, description, _rootCancellationTokenSource.Token, individuallyCancellable, ownerUserId, principalId);
        
        using (_sync.EnterScope())
        {
            if (_stopped)
                throw new OperationCanceledException("The worker pool is stopped.");

            if (_rootCancellationTokenSource.IsCancellationRequested)
                throw new OperationCanceledException("The worker pool is stopping.");

            _running.Add(worker);
        }

        // HideScheduler makes TaskScheduler.Current inside the work the default scheduler;
        // LongRunning asks for a dedicated thread.
        Task<T?> LongRunning() => Task.Factory.StartNew(Go, 
            CancellationToken.None, 
            TaskCreationOptions.LongRunning | TaskCreationOptions.HideScheduler,
            TaskScheduler.Default); 

        
        // CancellationToken.None guarantees Go actually runs once scheduled; a pre-cancelled token
        // would skip Go and its finally block, leaving the worker listed forever.
        Task<T?> Normal() => Task.Run(Go, CancellationToken.None);

        T? Go()
        {
            var isBackground = false; 
            try
            {
                _log.Debug("Starting background work {WorkDescription} ({WorkId})", description, workId);
                // Pool threads are reused, so the original background flag is saved here and
                // restored in finally.
                isBackground = Thread.CurrentThread.IsBackground;
                Thread.CurrentThread.IsBackground = true;
                var value = action(worker.CancellationToken);
                _log.Debug("Background work {WorkDescription} ({WorkId}) done", description, workId);
                worker.Dispose();
                
                // Work that returns normally after its token was cancelled is logged as having
                // observed cancellation, not as canceled.
                if (worker.CancellationToken.IsCancellationRequested)
                    _log.Information("Work {WorkDescription} ({WorkId}) observed cancellation and completed", description, workId);
                
                return value;
            }
            catch (Exception e)
            {
                // Rethrowing makes the task fault with this exception.
                if (propagateExceptions)
                    throw;

                // GetBaseException follows the inner-exception chain, so a cancellation wrapped in
                // another exception is still logged at Information rather than as an error.
                if (e.GetBaseException() is OperationCanceledException)
                    _log.Information("Work {WorkDescription} ({WorkId}) was canceled", description, workId);
                else
                    _log.Error(e, "Uncaught exception from worker {WorkDescription} ({WorkId})", description, workId);
                
                // Swallowed failures complete the task successfully with the default value of T.
                return default;
            }
            finally
            {
                using var __ = _sync.EnterScope();
                _running.Remove(worker);
                
                Thread.CurrentThread.IsBackground = isBackground;
            }
        }

        try
        {
            // If starting the task throws, Go never ran, so the catch must unregister the worker
            // itself.
            return (longRunning ? LongRunning() : Normal())!;
        }
        catch
        {
            bool removed;
            using (_sync.EnterScope())
            {
                // Remove reports whether the worker was still listed, so disposal happens at most
                // once here.
                removed = _running.Remove(worker);
            }

            if (removed)
                worker.Dispose();

            throw;
        }
    }

    public List<Worker> GetRunningWorkers()
    {
        using var _ = _sync.EnterScope();
        // Returns a copy taken under the lock, so callers iterate without holding it and may see
        // workers that have finished since.
        return _running.ToList();
    }

    public void CancelBelongingTo(string userId)
    {
        // Workers without individual cancellation make TryCancel return false and keep running.
        foreach (var w in GetRunningWorkers().Where(t => userId == t.OwnerUserId))
        {
            _log.Debug("Canceling worker {Description} belonging to {OwnerId}", w.Description, w.OwnerUserId);
            w.TryCancel();
        }
    }
    
    public void CancelBelongingToPrincipal(string principalId)
    {
        foreach (var w in GetRunningWorkers().Where(t => principalId == t.PrincipalId))
        {
            _log.Debug("Canceling worker {Description} initiated by {PrincipalId}", w.Description, w.PrincipalId);
            w.TryCancel();
        }
    }

    public void Stop()
    {
        _log.Verbose("Stopping background work");
        
        var signalled = false;
        // 200 passes with a 100 ms sleep each allow about 20 seconds before giving up.
        var remainingTries = 200;
        
        do
        {
            using (_sync.EnterScope())
            {
                if (_running.Count == 0)
                {
                    _stopped = true;
                    _log.Verbose("No work is running");
                    return;
                }

                if (!signalled)
                {
                    _log.Information("Signalling for {Workers} worker task(s) to complete", _running.Count);
                    signalled = true;
                }
                
                // Cancelling the root reaches every worker's token, linked or shared; repeating it
                // on later passes has no further effect.
                _rootCancellationTokenSource.Cancel();
            }

            --remainingTries;
            Thread.Sleep(100);
        }
        while (remainingTries > 0);

        // On timeout _stopped stays false, but new work is still refused because the root token is
        // cancelled, and Dispose will warn.
        using (_sync.EnterScope())
        {
            foreach (var worker in _running)
            {
                _log.Error("Work {WorkDescription} ({WorkId}) could not be stopped in the allocated time", worker.Description, worker.Id);
            }
        }
    }

    public void Dispose()
    {
        using (_sync.EnterScope())
        {
            if (!_stopped)
                _log.Warning("Worker pool was not stopped before disposal");
        }        
    }
}
