/*
 * Abstracts platform CPU readings: current process usage, which may be unavailable, and the
 * logical processor count.
 */
namespace Seq.Util.Platform
{
    public interface IPlatformProcessor
    {
        double? SampleCurrentProcessUsagePercent();
        // https://learn.microsoft.com/en-au/dotnet/api/system.environment.processorcount
        uint LogicalCount { get; }
    }
}
