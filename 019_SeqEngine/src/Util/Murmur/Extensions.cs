/*
 * Byte-to-integer, rotation and final-mixing helpers inlined into the Murmur hash classes, which
 * call ToUInt32 and RotateLeft for each four-byte block and FMix when a hash is finished.
 */
using System;
using System.Runtime.CompilerServices;

namespace Seq.Engine.Util.Murmur;

static class Extensions
{
    /// <summary>
    /// Packs data[start] to data[start + 3] in host byte order, so on a little-endian machine the
    /// bytes 01 02 03 04 give 0x04030201; callers must leave four readable bytes from start.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint ToUInt32(this byte[] data, int start) =>
        BitConverter.IsLittleEndian
            ? (uint)(data[start] | data[start + 1] << 8 | data[start + 2] << 16 | data[start + 3] << 24)
            : (uint)(data[start] << 24 | data[start + 1] << 16 | data[start + 2] << 8 | data[start + 3]);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint RotateLeft(this uint x, byte r) =>
        (x << r) | (x >> (32 - r));
        
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static uint FMix(this uint h)
    {
        h = (h ^ (h >> 16)) * 0x85ebca6b;
        h = (h ^ (h >> 13)) * 0xc2b2ae35;
        return h ^ (h >> 16);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong FMix(this ulong h)
    {
        h = (h ^ (h >> 33)) * 0xff51afd7ed558ccd;
        h = (h ^ (h >> 33)) * 0xc4ceb9fe1a85ec53;
        return h ^ (h >> 33);
    }
}
