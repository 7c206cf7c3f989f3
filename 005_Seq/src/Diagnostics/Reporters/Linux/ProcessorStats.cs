using System.Collections.Generic;
using Seq.Diagnostics.Reporters.Parsing;

namespace Seq.Diagnostics.Reporters.Linux;

public struct ProcessorStats
{
    public string? Description;

    public string? Cores;

    public string? EnabledCores;

    public string? LogicalProcessors;

    public string? MaximumClockSpeed;

    public string? SupportsAVX2;

    public string? SupportsSSE42;

    /// <summary>
    /// Keys are the labels that lscpu writes; both core entries come from its cores per socket, and
    /// the two flags are Yes or No as its Flags line lists them. Any absent key leaves its field null.
    /// </summary>
    public static ProcessorStats FromDictionary(IDictionary<string, string> values)
    {
        return new ProcessorStats
        {
            Description = values.GetOrDefault("Model name"),
            Cores = values.GetOrDefault("Core(s) per socket"),
            EnabledCores = values.GetOrDefault("Core(s) per socket"),
            LogicalProcessors = values.GetOrDefault("CPU(s)"),
            MaximumClockSpeed = values.GetOrDefault("CPU max MHz"),
            SupportsAVX2 = values.GetOrDefault("Flags") is { } avx2Flags ? (avx2Flags.Split(' ').Contains("avx2") ? "Yes" : "No") : null,
            SupportsSSE42 = values.GetOrDefault("Flags") is { } sse42Flags ? (sse42Flags.Split(' ').Contains("sse4_2") ? "Yes" : "No") : null,
        };
    }
}
