// Stand-in for the Murmur (murmurhash) package, not served here: 32-bit MurmurHash3, x86 variant,
// as a HashAlgorithm. Only what the program calls.
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace Murmur;

/// <summary>
/// Blocks are read as little-endian 32-bit words; input may arrive in chunks of any size. The
/// hash is returned as the four bytes of the result in the machine's byte order.
/// </summary>
public class Murmur32ManagedX86 : HashAlgorithm
{
    const uint C1 = 0xcc9e2d51;
    const uint C2 = 0x1b873593;

    readonly uint _seed;
    readonly byte[] _pending = new byte[4];
    int _pendingCount;
    uint _h1;
    int _length;

    public Murmur32ManagedX86(uint seed = 0)
    {
        _seed = seed;
        HashSizeValue = 32;
        Initialize();
    }

    public override void Initialize()
    {
        _h1 = _seed;
        _length = 0;
        _pendingCount = 0;
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        _length += cbSize;
        var i = ibStart;
        var end = ibStart + cbSize;

        // Bytes left over from the previous chunk are completed into a block first.
        if (_pendingCount > 0)
        {
            while (_pendingCount < 4 && i < end)
                _pending[_pendingCount++] = array[i++];
            if (_pendingCount < 4)
                return;
            MixBlock(BinaryPrimitives.ReadUInt32LittleEndian(_pending));
            _pendingCount = 0;
        }

        for (; end - i >= 4; i += 4)
            MixBlock(BinaryPrimitives.ReadUInt32LittleEndian(array.AsSpan(i, 4)));

        while (i < end)
            _pending[_pendingCount++] = array[i++];
    }

    void MixBlock(uint k1)
    {
        _h1 ^= MixKey(k1);
        _h1 = BitOperations.RotateLeft(_h1, 13) * 5 + 0xe6546b64;
    }

    static uint MixKey(uint k1) => BitOperations.RotateLeft(k1 * C1, 15) * C2;

    protected override byte[] HashFinal()
    {
        var h1 = _h1;

        if (_pendingCount > 0)
        {
            var k1 = 0U;
            for (var j = _pendingCount - 1; j >= 0; j--)
                k1 = (k1 << 8) | _pending[j];
            h1 ^= MixKey(k1);
        }

        h1 ^= (uint)_length;
        h1 = (h1 ^ (h1 >> 16)) * 0x85ebca6b;
        h1 = (h1 ^ (h1 >> 13)) * 0xc2b2ae35;
        h1 ^= h1 >> 16;

        return BitConverter.GetBytes(h1);
    }
}
