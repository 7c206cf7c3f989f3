/*
 * Carries one batch of events with their storage schemas and a task reporting its outcome.
 * Compare-exchange lets the pending state move only once, so only one of TryBegin and TryCancel
 * succeeds; Complete or Fail then settles the task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Seq.Engine.Flat;

namespace Seq.Engine.Storage;

internal sealed class QueuedWrite {
    private const int Pending = 0;
    private const int Started = 1;
    private const int Canceled = 2;

    private readonly TaskCompletionSource _completion;
    private int _state;

    public QueuedWrite((FlatEvent Event, StorageSchema Schema)[] events) {
        _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Events = events;
    }

    public (FlatEvent Event, StorageSchema Schema)[] Events { get; }

    public Task Completion => _completion.Task;

    public bool TryBegin() => Interlocked.CompareExchange(ref _state, Started, Pending) == Pending;

    public bool TryCancel() => Interlocked.CompareExchange(ref _state, Canceled, Pending) == Pending;

    /// <summary>
    /// A faulted task makes Task.Wait throw, which counts here as finished, so true means done, not
    /// succeeded.
    /// </summary>
    public bool Wait(TimeSpan timeout) {
        try {
            return _completion.Task.Wait(timeout);
        }
        catch {
            return true;
        }
    }

    public void Complete() => _completion.SetResult();

    public void Fail(Exception exception) => _completion.SetException(exception);
}
