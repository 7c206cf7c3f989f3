/*
 * Feeds input into the shared H1 state in four-byte blocks, mixing any shorter tail in separately,
 * and adds every chunk to Length so that HashFinal can fold the length in.
 */
using System.Runtime.CompilerServices;

namespace Seq.Engine.Util.Murmur;

class Murmur32ManagedX86(uint seed = 0) : Murmur32(seed)
{
    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        Length += cbSize;
        Body(array, ibStart, cbSize);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void Body(byte[] data, int start, int length)
    {
        var remainder = length & 3;
        // alignedLength is an absolute index, not a count: for start 10 and length 7, remainder is
        // 3 and the only block is bytes 10 to 13, leaving bytes 14 to 16 for Tail.
        var alignedLength = start + (length - remainder);

        for (var i = start; i < alignedLength; i += 4)
        {
            H1 = ((H1 ^ (data.ToUInt32(i) * C1).RotateLeft(15) * C2).RotateLeft(13) * 5) + 0xe6546b64;
        }

        if (remainder > 0) Tail(data, alignedLength, remainder);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void Tail(byte[] tail, int position, int remainder)
    {
        var k1 = 0U;

        switch (remainder)
        {
            // The goto chain falls through, so three leftover bytes are xor-packed as byte2<<16,
            // byte1<<8 and byte0 before the single mix into H1.
            case 3: k1 ^= (uint)tail[position + 2] << 16; goto case 2;
            case 2: k1 ^= (uint)tail[position + 1] << 8; goto case 1;
            case 1: k1 ^= tail[position];
                break;
        }

        H1 ^= (k1 * C1).RotateLeft(15) * C2;
    }
}
