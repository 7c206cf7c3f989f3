/*
 * Schedules server tasks by giving each one its own TaskRunTimer, split into follower tasks,
 * started by ActivateFollowerTasks, and leader tasks, started by Activate and stopped by
 * Deactivate. Leader activation moves through the state guard's activating, activated,
 * deactivating and deactivated steps. Both timer lists and those guard changes are only touched
 * under _sync. Each TaskRunTimer fires once at a time, runs a fresh task instance on the worker
 * pool, and after each run sets its next due time from that run's duration. Dispose stops leader
 * timers if they are active, then follower timers.
 */
namespace Seq.Tasks;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autofac.Features.Metadata;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine.Workers;
using Seq.Util.Autofac;
using Serilog;

class TaskRunner : IActiveComponent
{
    /// <summary>
    /// Metadata supplies the name, interval, follower flag and long-running flag; Value is a
    /// factory called on every run.
    /// </summary>
    readonly IEnumerable<Meta<Func<Uow<IServerTask>>, TaskMetadata>> _tasks;
    readonly WorkerPool _workerPool;
    readonly ILogger _log;
    /// <summary>
    /// Monitor locks are reentrant, so Dispose can call Deactivate while it already holds this
    /// lock.
    /// </summary>
    readonly object _sync;
    readonly ActiveComponentStateGuard _guard;
    readonly List<TaskRunTimer> _followerRunning;
    readonly List<TaskRunTimer> _leaderRunning;

    public TaskRunner(IEnumerable<Meta<Func<Uow<IServerTask>>, TaskMetadata>> tasks, WorkerPool workerPool)
    {
        _tasks = tasks;
        _workerPool = workerPool;
        _log = Log.ForContext<TaskRunner>();
        _sync = new();
        _guard = new("Task Runner");
        _followerRunning = new();
        _leaderRunning = new();
    }

    public void ActivateFollowerTasks()
    {
        _log.Debug("Scheduling follower tasks");
        lock (_sync)
        {
            // Opportunistically checking already-activated is fine
            if (_followerRunning.Count != 0) return;

            foreach (var task in _tasks.Where(task => task.Metadata.RunsOnFollowers))
            {
                var timer = new TaskRunTimer(task.Metadata.Name, task.Value, task.Metadata.MillisecondsInterval, task.Metadata.IsLongRunning, _workerPool);
                _followerRunning.Add(timer);
                timer.Start();
            }
        }
    }

    void DeactivateFollowerTasks()
    {
        _log.Debug("Stopping scheduled follower tasks");
        lock (_sync)
        {
            foreach (var timer in _followerRunning) timer.Dispose();
            _followerRunning.Clear();
        }
    }

    public void Activate(CancellationToken cancellationToken = default)
    {
        _log.Debug("Scheduling leader tasks");
        lock (_sync)
        {
            _guard.OnActivating();

            // For task names A, B and A, the distinct count is 2 against 3 tasks, so a warning is
            // logged; all three are still scheduled.
            if (_tasks.Select(task => task.Metadata.Name).Distinct().Count() != _tasks.Count())
                _log.Warning("Duplicate server task name detected");

            foreach (var task in _tasks.Where(task => !task.Metadata.RunsOnFollowers))
            {
                var timer = new TaskRunTimer(task.Metadata.Name, task.Value, task.Metadata.MillisecondsInterval, task.Metadata.IsLongRunning, _workerPool);
                _leaderRunning.Add(timer);
                timer.Start();
            }

            _guard.OnActivated();
        }
    }

    public void Deactivate(CancellationToken cancellationToken = default)
    {
        _log.Information("Stopping {Tasks} scheduled leader tasks", _leaderRunning.Count);
        lock (_sync)
        {
            _guard.OnDeactivating();

            foreach (var timer in _leaderRunning) timer.Dispose();
            _leaderRunning.Clear();

            _guard.OnDeactivated();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Leader timers only exist after a successful Activate, so Deactivate runs only in
            // that state; follower timers are stopped whatever the state.
            if (_guard.State == ActiveComponentState.Activated)
                Deactivate();

            DeactivateFollowerTasks();

            _guard.OnDisposed();
        }
    }
}

class TaskRunTimer : IDisposable
{
    /// <summary>
    /// Delay used when a run took longer than its interval, so the next run starts soon after
    /// instead of waiting a full period.
    /// </summary>
    static readonly TimeSpan MicroInterval = TimeSpan.FromSeconds(1);

    readonly string _name;
    readonly Func<Uow<IServerTask>> _creator;
    readonly bool _isLongRunning;
    readonly TimeSpan _interval;
    readonly WorkerPool _workerPool;
    readonly Timer _timer;
    readonly ILogger _log;
    
    public TaskRunTimer(string name, Func<Uow<IServerTask>> creator, int millisecondsInterval, bool isLongRunning, WorkerPool workerPool)
    {
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _creator = creator ?? throw new ArgumentNullException(nameof(creator));
        _isLongRunning = isLongRunning;
        _interval = TimeSpan.FromMilliseconds(millisecondsInterval);
        _workerPool = workerPool;
        // A timer built from a callback alone never fires until Change is called, so nothing runs
        // before Start.
        _timer = new(_ => OnTimer());
        _log = Log.ForContext<TaskRunTimer>();
    }

    void OnTimer()
    {
        _log.Debug("Timer elapsed for {TaskName}", _name);
        try
        {
            // If Run throws, the catch below swallows the error and no reschedule happens, so this
            // timer stops firing.
            _workerPool.Run("Task: " + _name, cancel =>
            {
                // The measured Elapsed time is passed to Reschedule, so intervals are counted from
                // one run's start to the next.
                using var timer = TaskMetrics.TaskDuration.StartTimer(new TaskMetrics.TaskAttributes(_name, null));
                try
                {
                    Execute(cancel);
                }
                catch (Exception ex)
                {
                    timer.Fail(ex);
                    _log.Error(ex, "Exception from task {TaskName}", _name);
                }
                finally
                {
                    // It makes no sense to reschedule if we have shut down
                    if (!cancel.IsCancellationRequested) Reschedule(timer.Elapsed);
                }
            }, null, false, false, _isLongRunning, null);
        }
        catch
        {
        }
    }

    void Execute(CancellationToken cancel)
    {
        _log.Debug("Executing {TaskName}", _name);
        // Disposing the unit of work after each run means every run gets a new task from the
        // factory.
        using var task = _creator();
        task.Value.Execute(cancel);
    }

    public void Start()
    {
        _log.Debug("Starting {TaskName} with period {Interval} ms", _name, _interval.TotalMilliseconds);
        // A zero duration makes the first run due one full interval after Start.
        Reschedule(TimeSpan.Zero);
    }

    void Reschedule(TimeSpan lastRunDuration)
    {
        // Change on a disposed timer throws ObjectDisposedException; swallowing it lets a run that
        // ends during shutdown finish quietly.
        try
        {
            // With a 60000 ms interval, a 15 s run gives 45 s until the next run; a 70 s run gives
            // 1 s.
            var dueIn = lastRunDuration > _interval ? MicroInterval : _interval - lastRunDuration;
            // An infinite period makes each firing one-shot, so a task's runs never overlap.
            _timer.Change(dueIn, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        _log.Debug("Disposing {TaskName}", _name);
        var disposed = new AutoResetEvent(false);
        // Dispose with a wait handle returns true and signals the handle once pending callbacks
        // finish; waiting up to 1000 ms and then logging a warning keeps shutdown from blocking.
        if (_timer.Dispose(disposed) && !disposed.WaitOne(1000))
            _log.Warning("{TaskName} did not shut down within the allowed window", _name);
    }
}
