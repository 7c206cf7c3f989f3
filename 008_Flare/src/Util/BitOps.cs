using System.Numerics;

namespace Flare.Util;

internal static class BitOps
{
    /// <summary>
    /// The number of set bits across all of <paramref name="bytes"/>.
    /// </summary>
    public static long BitCount(byte[] bytes)
    {
        long count = 0;
        foreach (var b in bytes)
            count += BitOperations.PopCount(b);
        return count;
    }
}
