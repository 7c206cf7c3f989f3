/*
 * Exposes the number of logical processors as an unsigned count.
 */
namespace Flare.Platform
{
    public interface IPlatformProcessor
    {
        uint LogicalCount { get; }
    }
}
