/*
 * Hashes a message template's UTF-8 bytes with 32-bit Murmur, seed 0, and reads the first four
 * hash bytes as an unsigned integer.
 */
using Seq.Engine.Util.Murmur;

namespace Seq.Engine.Semantics;

public static class EventTypeHash
{
    public static uint CalculateFrom(string messageTemplate)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(messageTemplate);
        var algorithm = new Murmur32ManagedX86(0);
        var hash = algorithm.ComputeHash(bytes);
        return BitConverter.ToUInt32(hash, 0);
    }
}
