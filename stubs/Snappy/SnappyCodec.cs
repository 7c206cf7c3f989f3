// Stand-in for the Snappy.NET package, not served here: the codec that the program calls, over
// IronSnappy, which reads and writes the same Snappy block format.
namespace Snappy;

public static class SnappyCodec
{
    public static byte[] Compress(byte[] uncompressed) => IronSnappy.Snappy.Encode(uncompressed);

    public static byte[] Uncompress(byte[] compressed) => IronSnappy.Snappy.Decode(compressed);
}
