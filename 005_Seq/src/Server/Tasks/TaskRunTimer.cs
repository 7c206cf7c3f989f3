/*
 * Runs one server task repeatedly on a worker pool, using a one-shot timer that is rearmed only
 * after each run finishes, so the next run is scheduled only once the previous one is done. Start
 * arms the first run. Each timer callback hands work to the pool, which creates the task in its
 * own unit of work, runs it, records its duration and schedules the next run. Dispose stops the
 * timer and waits briefly for a pending callback.
 */
using System.Diagnostics;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine.Workers;
using Seq.Util.Autofac;
using Serilog;

// ReSharper disable once CheckNamespace
namespace Seq.Server.Tasks;

class TaskRunTimer : IDisposable
{
    /// <summary>
    /// Delay used when a run lasts longer than the interval, so the next run starts almost at once
    /// rather than after a further full period.
    /// </summary>
    static readonly TimeSpan MicroInterval = TimeSpan.FromSeconds(1);

    readonly string _name;
    readonly Func<Uow<IServerTask>> _creator;
    readonly bool _isLongRunning;
    readonly TimeSpan _interval;
    readonly WorkerPool _workerPool;
    readonly Timer _timer;
    readonly ILogger _log;
    readonly Int64Counter? _elapsedCounter;

    public TaskRunTimer(string name, Func<Uow<IServerTask>> creator, int millisecondsInterval, bool isLongRunning, WorkerPool workerPool)
    {
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _creator = creator ?? throw new ArgumentNullException(nameof(creator));
        _isLongRunning = isLongRunning;
        _interval = TimeSpan.FromMilliseconds(millisecondsInterval);
        _workerPool = workerPool;
        // Created without a due time, so nothing fires until Start or Reschedule calls Change.
        _timer = new Timer(_ => OnTimer());
        _log = Log.ForContext<TaskRunTimer>();
        // Null when no counter matches the name; runs are then not measured.
        _elapsedCounter = TaskMetrics.GetElapsedCounter(_name);
    }

    void OnTimer()
    {
        _log.Debug("Timer elapsed for {TaskName}", _name);
        try
        {
            _workerPool.Run($"Task: {_name}", cancel =>
            {
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    Execute(cancel);
                    // Only successful runs are counted; a run that throws adds nothing.
                    _elapsedCounter?.Add(sw.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Exception from task {TaskName}", _name);
                }
                finally
                {
                    // After a cancelled run the timer is not rearmed, so the task stops. A run
                    // that threw is still rescheduled.
                    if (!cancel.IsCancellationRequested)
                        Reschedule(sw.Elapsed);
                }
            }, null, false, false, _isLongRunning);
        }
        catch
        {
            // ignored
        }
    }

    void Execute(CancellationToken cancel)
    {
        _log.Debug("Executing {TaskName}", _name);
        using Uow<IServerTask> uow = _creator();
        uow.Value.Execute(cancel);
    }

    public void Start()
    {
        _log.Debug("Starting {TaskName} with period {Interval} ms", _name, _interval.TotalMilliseconds);
        // A zero prior duration makes the first run come one full interval after Start, not
        // immediately.
        Reschedule(TimeSpan.Zero);
    }

    void Reschedule(TimeSpan lastRunDuration)
    {
        try
        {
            // Keeps start-to-start spacing near the interval. With a 300000 ms interval and a 2000
            // ms run, the next run is due in 298000 ms. A 400000 ms run gives MicroInterval
            // instead of a negative delay.
            TimeSpan f = lastRunDuration > _interval ? MicroInterval : _interval - lastRunDuration;
            // An infinite period makes the timer one-shot.
            _timer.Change(f, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // _timer has been disposed at shutdown
        }
    }

    public void Dispose()
    {
        _log.Debug("Disposing {TaskName}", _name);

        AutoResetEvent disposed = new(false);
        // Dispose(WaitHandle) returns false if the timer was already disposed; otherwise it
        // signals the handle once pending callbacks finish, and the wait here is capped at 1000
        // ms. The callback only queues work, so a run still in progress can call Reschedule later
        // and reach the ObjectDisposedException caught there.
        if (_timer.Dispose(disposed))
        {
            if (!disposed.WaitOne(1000))
                _log.Warning("{TaskName} did not shut down within the allowed window", _name);
        }
    }
}
