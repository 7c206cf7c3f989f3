using Seq.Engine.Diagnostics.Counters;

namespace Seq.Features.Inputs;

/// <summary>
/// The counters of one input. None never counts; Empty counts but is attached to no input.
/// </summary>
public class InputMetrics(RateCounter arrivedEvents, RateCounter ingestedEvents, RateCounter ingestedBytes, RateCounter invalidPayloads)
{
    public static InputMetrics None { get; } = new(RateCounter.None, RateCounter.None, RateCounter.None, RateCounter.None);

    public static InputMetrics Empty() => new(RateCounter.Empty(), RateCounter.Empty(), RateCounter.Empty(), RateCounter.Empty());

    public RateCounter ArrivedEvents { get; } = arrivedEvents;
    public RateCounter IngestedEvents { get; } = ingestedEvents;
    public RateCounter IngestedBytes { get; } = ingestedBytes;
    public RateCounter InvalidPayloads { get; } = invalidPayloads;
}
