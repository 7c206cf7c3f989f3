/*
 * Runs described actions on the thread pool and tracks each one as a Worker in a list guarded by a
 * single lock until its action ends. Stop cancels every tracked worker's token once, then polls
 * until the list empties. Only after the list is seen empty does the pool refuse new work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Serilog;

namespace Seq.Workers
{
    public class WorkerPool
    {
        readonly object _sync = new object();
        readonly List<Worker> _running = new List<Worker>();
        readonly ILogger _log = Log.ForContext<WorkerPool>();

        bool _stopped;

        public Task Run(string description, Action<CancellationToken> action, bool propagateExceptions = false)
        {
            if (description == null) throw new ArgumentNullException("description");
            if (action == null) throw new ArgumentNullException("action");

            var workId = Guid.NewGuid();
            _log.Debug("Scheduling background work {WorkDescription} ({WorkId})", description, workId);

            var worker = new Worker(workId, DateTime.UtcNow, description);
            lock (_sync)
            {
                // This check runs under the same lock as Stop's emptiness test, so no work can be
                // added after Stop has marked the pool stopped.
                if (_stopped)
                    throw new InvalidOperationException("The worker pool is stopped");

                _running.Add(worker);
            }

            return Task.Run(() =>
            {
                _log.Debug("Starting background work {WorkDescription} ({WorkId})", description, workId);
                // Task.Run uses shared thread pool threads, so the thread's original background
                // flag is saved here and restored in finally.
                var current = Thread.CurrentThread.IsBackground;
                try
                {
                    Thread.CurrentThread.IsBackground = true;
                    action(worker.CancellationTokenSource.Token);
                    _log.Debug("Background work {WorkDescription} ({WorkId}) done", description, workId);
                }
                catch (Exception ex)
                {
                    // With propagateExceptions set, the exception faults the returned Task;
                    // otherwise it is logged and the Task completes normally.
                    if (propagateExceptions)
                        throw;

                    _log.Error(ex, "Uncaught exception from worker {WorkDescription} ({WorkId})", description, workId);
                }
                finally
                {
                    // Removal runs on success and failure alike, which lets Stop's poll see the
                    // list shrink.
                    lock (_sync)
                        _running.Remove(worker);

                    Thread.CurrentThread.IsBackground = current;
                }
            });
        }

        public List<Worker> GetRunningWorkers()
        {
            lock (_sync)
            {
                // Returns a snapshot copy so callers can enumerate it without holding the lock.
                return _running.ToList();
            }
        }

        public void Stop()
        {
            _log.Verbose("Stopping background work");

            var signalled = false;
            // 200 polls with a 100 ms sleep each give running work roughly 20 seconds to finish.
            var i = 200;

            do
            {
                lock (_sync)
                {
                    if (!_running.Any())
                    {
                        _stopped = true;
                        _log.Verbose("No work is running");
                        return;
                    }

                    if (!signalled)
                    {
                        _log.Information("Signalling for {Workers} background worker(s) to complete", _running.Count);
                        foreach (var w in _running)
                            w.CancellationTokenSource.Cancel();

                        signalled = true;
                    }
                }

                --i;
                Thread.Sleep(100);
            } while (i > 0);

            // Reached only when the poll budget runs out with work still listed; each remaining
            // worker is logged, and _stopped is left unset.
            lock (_sync)
            {
                foreach (var w in _running)
                    _log.Error("Work {WorkDescription} ({WorkId}) could not be stopped in the allocated time", w.Description, w.Id);
            }
        }
    }
}
