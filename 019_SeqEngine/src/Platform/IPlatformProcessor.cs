/*
 * Exposes the logical processor count and a nullable CPU usage sample for the current process.
 */
namespace Seq.Engine.Platform;

public interface IPlatformProcessor
{
    uint LogicalCount { get; }

    double? SampleCurrentProcessUsagePercent();
}
