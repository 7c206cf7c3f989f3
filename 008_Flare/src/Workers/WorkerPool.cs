using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flare.Diagnostics.Reporting;
using Serilog;

namespace Flare.Workers
{
    /// <summary>
    /// Manages background work.
    /// </summary>
    public class WorkerPool : IDiagnosticReporter, IDisposable
    {
        private readonly object _sync = new object();
        private readonly List<Worker> _running = new List<Worker>();

        private readonly ILogger _log = Log.ForContext<WorkerPool>();
        private readonly CancellationTokenSource _rootCancellationTokenSource = new CancellationTokenSource();

        private bool _stopped;

        /// <summary>
        /// Starts a new computation and returns a <see cref="Task"/> representing the computation.
        /// </summary>
        /// <param name="description">
        /// A description of the computation suitable for end-users.
        /// </param>
        /// <param name="work">
        /// The computation to execute in background.
        /// </param>
        /// <param name="individuallyCancellable">
        /// Whether to allow this computation to be individually cancelled by an operator.
        /// Currently has no effect.
        /// </param>
        /// <param name="longRunning">
        /// A value indicating whether the computation is long-running.
        /// </param>
        /// <remarks>
        /// This function will <b>not</b> run the supplied action until the calling thread returns to the main loop.
        /// </remarks>
        public Task<T> Compute<T>(string description, Func<CancellationToken, T> work, bool individuallyCancellable = false, bool longRunning = false)
        {
            // Compute always propagates exceptions, so a failing job faults the returned task
            // instead of yielding default(T).
            return Run(description, work, propagateExceptions: true, individuallyCancellable, longRunning);
        }

        /// <summary>
        /// Starts a new computation and returns a <see cref="Task"/> representing the computation.
        /// </summary>
        /// <param name="description">
        /// A description of the computation suitable for end-users.
        /// </param>
        /// <param name="work">
        /// The computation to execute in background.
        /// </param>
        /// <param name="propagateExceptions">
        /// A value indicating whether any exceptions that occur in the task should be propagated to the main loop.
        /// </param>
        /// <param name="individuallyCancellable">
        /// Whether to allow this computation to be individually cancelled by an operator.
        /// Currently has no effect.
        /// </param>
        /// <param name="longRunning">
        /// A value indicating whether the computation is long-running.
        /// </param>
        /// <remarks>
        /// This function will <b>not</b> execute the supplied action until the calling thread returns to the main loop.
        /// </remarks>
        public Task Run(string description, Action<CancellationToken> work, bool propagateExceptions = false, bool individuallyCancellable = false, bool longRunning = false)
        {
            // The action is wrapped to return null so both overloads share one code path; the
            // Task<object> comes back as a plain Task.
            return Run(description, ct => { work(ct); return (object) null; }, propagateExceptions, individuallyCancellable, longRunning);
        }

        private Task<T> Run<T>(string description, Func<CancellationToken, T> action, bool propagateExceptions, bool individuallyCancellable, bool longRunning)
        {
            if (description == null) throw new ArgumentNullException(nameof(description));
            if (action == null) throw new ArgumentNullException(nameof(action));

            // The id ties together the scheduling, start and completion log lines of one job.
            var workId = Guid.NewGuid();

            _log.Debug("Scheduling background work {WorkDescription} ({WorkId})", description, workId);

            var worker = new Worker(workId, DateTime.UtcNow, description, _rootCancellationTokenSource.Token, individuallyCancellable);

            // The worker is registered under the lock before the task starts, so Stop always sees
            // it and waits for it.
            lock (_sync)
            {
                // _stopped is set only once Stop finds no work running; after a timed-out Stop the
                // token is cancelled, so the next check rejects new work instead.
                if (_stopped)
                {
                    throw new OperationCanceledException("The worker pool is stopped.");
                }

                if (_rootCancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException("The worker pool is stopping.");
                }

                _running.Add(worker);
            }

            Task<T> task;

            try
            {
                // The task takes no token so Work always runs; the job observes cancellation through the worker token.
                task = longRunning ?
                    Task.Factory.StartNew(Work, CancellationToken.None, TaskCreationOptions.LongRunning | TaskCreationOptions.HideScheduler, TaskScheduler.Default) :
                    Task.Run(Work, CancellationToken.None);
            }
            catch
            {
                // The worker is disposed only if this path took it out of the list.
                bool removed;

                lock (_sync)
                {
                    removed = _running.Remove(worker);
                }

                if (removed)
                {
                    worker.Dispose();
                }

                throw;
            }

            return task;

            T Work()
            {
                bool wasBackground = false;

                try
                {
                    _log.Debug("Starting background work {WorkDescription} ({WorkId})", description, workId);

                    // Background threads do not keep the process alive; the previous flag is
                    // restored in finally because pool threads are reused.
                    wasBackground = Thread.CurrentThread.IsBackground;
                    Thread.CurrentThread.IsBackground = true;

                    // Finally, call out to the job code
                    var result = action(worker.CancellationToken);

                    _log.Debug("Background work {WorkDescription} ({WorkId}) done", description, workId);

                    worker.Dispose();

                    // Report cancellation that occurred without the job throwing.
                    if (worker.CancellationToken.IsCancellationRequested)
                    {
                        _log.Information("Work {WorkDescription} ({WorkId}) observed cancellation and completed", description, workId);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Rethrowing faults the task; the finally block still removes the worker.
                    if (propagateExceptions) throw;

                    // GetBaseException looks at the innermost exception, so a wrapped cancellation
                    // is still logged as a cancellation rather than an error.
                    if (ex.GetBaseException() is OperationCanceledException)
                    {
                        _log.Information("Work {WorkDescription} ({WorkId}) was canceled", description, workId);
                    }
                    else
                    {
                        _log.Error(ex, "Uncaught exception from worker {WorkDescription} ({WorkId})", description, workId);
                    }

                    // Swallowed failures complete the task successfully with default(T).
                    return default(T);
                }
                finally
                {
                    // Removal happens on every outcome, which is what lets Stop's count reach
                    // zero.
                    lock (_sync)
                    {
                        _running.Remove(worker);
                    }

                    Thread.CurrentThread.IsBackground = wasBackground;
                }
            }
        }

        /// <summary>
        /// Returns a list of currently running workers.
        /// </summary>
        public List<Worker> GetRunningWorkers()
        {
            lock (_sync)
            {
                // A copy is returned so callers can enumerate it without holding the lock.
                return _running.ToList();
            }
        }

        public void Stop()
        {
            _log.Verbose("Stopping background work");

            // 200 passes of 100 ms give running work about 20 seconds to finish.
            const int ITERATIONS = 200;

            var warningDone = false;

            for (int i = 0; i < ITERATIONS; ++i)
            {
                lock (_sync)
                {
                    if (_running.Count == 0)
                    {
                        // An idle pool is marked stopped without cancelling the root token; later
                        // Run calls are rejected by the _stopped check.
                        _stopped = true;

                        _log.Verbose("No work is running");

                        return;
                    }

                    if (!warningDone)
                    {
                        _log.Information("Signalling for {Workers} worker task(s) to complete", _running.Count);

                        warningDone = true;
                    }

                    // Cancel is called on every pass, but only the first call has an effect.
                    _rootCancellationTokenSource.Cancel();
                }

                // The sleep is outside the lock so finishing workers can remove themselves.
                Thread.Sleep(100);
            }

            // On timeout _stopped stays false, so Dispose will log its warning.
            lock (_sync)
            {
                foreach (var worker in _running)
                {
                    _log.Error("Work {WorkDescription} ({WorkId}) could not be stopped in the allocated time", worker.Description, worker.Id);
                }
            }
        }

        void IDiagnosticReporter.Report(DiagnosticReport report)
        {
            var running = GetRunningWorkers();

            using (var section = report.BeginDataSection("Activity"))
            {
                var now = DateTime.UtcNow;

                foreach (var w in running)
                {
                    // StartedAtUtc is taken at scheduling, so queue wait is included; the "c"
                    // format shows 90.25 seconds as "00:01:30.2500000".
                    var elapsed = now - w.StartedAtUtc;

                    section.WriteData($"Task \"{w.Description}\" Running Time", elapsed.ToString("c"));
                }
            }
        }

        int IDiagnosticReporter.Order => 71;

        /// <summary>
        /// Only warns; it neither stops nor cancels work, so Stop must run first.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (!_stopped)
                {
                    _log.Warning("Worker pool was not stopped before disposal");
                }
            }
        }
    }
}
