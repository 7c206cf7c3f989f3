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
    /// Each key must match a dictionary key exactly under that dictionary's comparer. Any absent
    /// key leaves its field null.
    /// </summary>
    public static ProcessorStats FromDictionary(IDictionary<string, string> values)
    {
        return new ProcessorStats
        {
            Description = values.GetOrDefault("Description"),
            Cores = values.GetOrDefault("Cores"),
            EnabledCores = values.GetOrDefault("Enabled Cores"),
            LogicalProcessors = values.GetOrDefault("Logical Processors"),
            MaximumClockSpeed = values.GetOrDefault("Maximum Clock Speed"),
            SupportsAVX2 = values.GetOrDefault("Supports AVX2"),
            SupportsSSE42 = values.GetOrDefault("Supports SSE4.2"),
        };
    }
}
