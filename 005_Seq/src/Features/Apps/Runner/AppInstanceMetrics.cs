/*
 * Get-only snapshot of one app instance's state: rate counters for dispatched and failed output
 * events, metrics for its regular and diagnostic inputs, its process working set and whether it is
 * running. AppRunner.GetMetrics returns one from the running app, or builds an empty one for an id
 * it isn't running.
 */
using Seq.Engine.Diagnostics.Counters;
using Seq.Features.Inputs;

namespace Seq.Features.Apps.Runner;

class AppInstanceMetrics
{
    public RateCounter OutputDispatchedEvents { get; }
    public RateCounter OutputFailedEvents { get; }
    public InputMetrics InputMetrics { get; }
    public InputMetrics DiagnosticInputMetrics { get; }
    public long ProcessWorkingSetBytes { get; }
    public bool IsRunning { get; }

    public AppInstanceMetrics(
        RateCounter outputDispatchedEvents,
        RateCounter outputFailedEvents,
        InputMetrics inputMetrics,
        InputMetrics diagnosticInputMetrics,
        long processWorkingSetBytes,
        bool isRunning)
    {
        // The reference arguments must be non-null, so callers with no data pass RateCounter.None
        // and InputMetrics.None, as AppRunner.GetMetrics does.
        OutputDispatchedEvents = outputDispatchedEvents ?? throw new ArgumentNullException(nameof(outputDispatchedEvents));
        OutputFailedEvents = outputFailedEvents ?? throw new ArgumentNullException(nameof(outputFailedEvents));
        InputMetrics = inputMetrics ?? throw new ArgumentNullException(nameof(inputMetrics));
        DiagnosticInputMetrics = diagnosticInputMetrics ?? throw new ArgumentNullException(nameof(diagnosticInputMetrics));
        // The value arguments are not checked; zero bytes with IsRunning false is the empty case.
        ProcessWorkingSetBytes = processWorkingSetBytes;
        IsRunning = isRunning;
    }
}
