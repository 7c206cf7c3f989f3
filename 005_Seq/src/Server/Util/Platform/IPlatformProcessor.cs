/*
 * Reports the logical processor count and a sampled CPU usage percentage, which may be null.
 */
namespace Seq.Server.Util.Platform
{
    public interface IPlatformProcessor
    {
        uint LogicalCount { get; }

        double? SampleCurrentProcessUsagePercent();
    }
}
