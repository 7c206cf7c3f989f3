/*
 * Reads total and available memory into a struct whose two byte counts are both nullable.
 */
namespace Seq.Util.Platform;

public interface IPlatformMemory
{
    bool TryGetUtilization(out MemoryUtilization information);
}

public struct MemoryUtilization
{
    public long? TotalBytes;
    public long? AvailableBytes;
}
