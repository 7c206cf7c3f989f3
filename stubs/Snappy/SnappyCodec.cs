// Stand-in for the Snappy.NET package, not served here: the codec that the program calls, over
// IronSnappy, which reads and writes the same Snappy block format.
namespace Snappy;

public static class SnappyCodec
{
    public static byte[] Compress(byte[] uncompressed) => IronSnappy.Snappy.Encode(uncompressed);

    public static byte[] Uncompress(byte[] compressed) => IronSnappy.Snappy.Decode(compressed);

    public static int Uncompress(byte[] input, int offset, int length, byte[] output, int outOffset)
    {
        var uncompressed = IronSnappy.Snappy.Decode(new ReadOnlySpan<byte>(input, offset, length));
        uncompressed.CopyTo(output, outOffset);
        return uncompressed.Length;
    }

    // A Snappy block starts with its uncompressed length as a little-endian base-128 varint.
    public static int GetUncompressedLength(byte[] compressed)
    {
        int length = 0, shift = 0;
        foreach (var b in compressed)
        {
            length |= (b & 0x7f) << shift;
            if (b < 0x80) return length;
            shift += 7;
        }
        throw new InvalidDataException("The Snappy block is truncated.");
    }
}
