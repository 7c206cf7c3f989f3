/*
 * Holds one snapshot of a hosted app instance's counters, process working set and running state.
 * Null counters are rejected at construction. For an instance that isn't running, AppRunner
 * supplies the None counters, zero bytes and false.
 */
using System;
using Seq.Engine.Diagnostics.Counters;
using Seq.Server.Features.Inputs;

namespace Seq.Server.Features.Apps.Runner;

class AppInstanceMetrics(
    RateCounter outputDispatchedEvents,
    InputMetrics inputMetrics,
    InputMetrics diagnosticInputMetrics,
    long processWorkingSetBytes,
    bool isRunning)
{
    public RateCounter OutputDispatchedEvents { get; } = outputDispatchedEvents ?? throw new ArgumentNullException(nameof(outputDispatchedEvents));
    public InputMetrics InputMetrics { get; } = inputMetrics ?? throw new ArgumentNullException(nameof(inputMetrics));
    public InputMetrics DiagnosticInputMetrics { get; }  = diagnosticInputMetrics ?? throw new ArgumentNullException(nameof(diagnosticInputMetrics));
    public long ProcessWorkingSetBytes { get; } = processWorkingSetBytes;
    public bool IsRunning { get; } = isRunning;
}
