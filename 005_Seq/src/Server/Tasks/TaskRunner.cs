/*
 * Starts and stops the scheduled server tasks for this node according to its cluster role. Tasks
 * marked to run on followers are started by ActivateFollowerTasks and kept until Dispose. The rest
 * are leader tasks, started by Activate and stopped by Deactivate. Each task gets its own
 * TaskRunTimer, held in one of two lists so each group can be stopped separately. Every list
 * change happens under one lock, and each activation and deactivation step is reported to a state
 * guard.
 */
using Autofac.Features.Metadata;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Workers;
using Seq.Util.Autofac;
using Serilog;

namespace Seq.Server.Tasks;

class TaskRunner : IActiveComponent, IDisposable
{
    /// <summary>
    /// Each entry pairs a factory for a fresh unit of work holding the task with that task's name,
    /// interval and scheduling flags.
    /// </summary>
    readonly IEnumerable<Meta<Func<Uow<IServerTask>>, TaskMetadata>> _tasks;
    readonly WorkerPool _workerPool;
    readonly ILogger _log = Log.ForContext<TaskRunner>();
    readonly object _sync = new();
    readonly ActiveComponentStateGuard _guard = new("Task Runner");
    readonly List<TaskRunTimer> _followerRunning = new();
    readonly List<TaskRunTimer> _leaderRunning = new();

    public TaskRunner(IEnumerable<Meta<Func<Uow<IServerTask>>, TaskMetadata>> tasks, WorkerPool workerPool)
    {
        _tasks = tasks;
        _workerPool = workerPool;
    }

    public void ActivateFollowerTasks()
    {
        _log.Debug("Scheduling follower tasks");
        lock (_sync)
        {
            // Makes repeated calls harmless: once follower timers exist, another call starts no
            // duplicates.
            if (_followerRunning.Count != 0)
                return;

            foreach (Meta<Func<Uow<IServerTask>>, TaskMetadata> task in _tasks.Where(task => task.Metadata.RunsOnFollowers))
            {
                TaskRunTimer timer = new(task.Metadata.Name, task.Value, task.Metadata.MillisecondsInterval, task.Metadata.IsLongRunning, _workerPool);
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
            foreach (TaskRunTimer task in _followerRunning)
            {
                task.Dispose();
            }

            _followerRunning.Clear();
        }
    }

    public void Activate(CancellationToken cancellationToken = default)
    {
        _log.Debug("Scheduling leader tasks");
        lock (_sync)
        {
            _guard.OnActivating();

            // Duplicate names are only logged. Both tasks still get timers, and both look up the
            // same elapsed counter, because the counter is found by name.
            if (_tasks.Select(task => task.Metadata.Name).Distinct().Count() != _tasks.Count())
                _log.Warning("Duplicate server task name detected");
            
            // Leader tasks are exactly the ones not marked to run on followers, so no task is in
            // both groups.
            foreach (Meta<Func<Uow<IServerTask>>, TaskMetadata> task in _tasks.Where(task => !task.Metadata.RunsOnFollowers))
            {
                TaskRunTimer timer = new(task.Metadata.Name, task.Value, task.Metadata.MillisecondsInterval, task.Metadata.IsLongRunning, _workerPool);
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
            foreach (TaskRunTimer task in _leaderRunning)
            {
                task.Dispose();
            }

            // Cleared after disposal so a later Activate starts from an empty list instead of
            // adding to stopped timers.
            _leaderRunning.Clear();
            _guard.OnDeactivated();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Deactivate takes the same lock again; a C# lock is reentrant for the thread holding
            // it, so this does not deadlock. Leader tasks are stopped only when the guard reports
            // the component active.
            if (_guard.State == ActiveComponentState.Active)
            {
                Deactivate();
            }
            // Follower tasks are stopped only here, since no public member stops them separately.
            DeactivateFollowerTasks();
            _guard.OnDisposed();
        }
    }
}
