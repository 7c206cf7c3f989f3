/*
 * Copies a processor dictionary into typed fields, looking up the same display keys that the macOS
 * sysctl query writes. Lookups go through GetOrDefault rather than the indexer, so a missing key
 * leaves its field null instead of throwing.
 */
using Seq.Server.Features.Diagnostics.Parsing;

namespace Seq.Server.Features.Diagnostics.MacOS;

public struct ProcessorStats
{
    public string? Description;
    public string? Cores;
    public string? EnabledCores;
    public string? LogicalProcessors;
    public string? MaximumClockSpeed;
    public string? SupportsAVX2;
    public string? SupportsSSE42;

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
