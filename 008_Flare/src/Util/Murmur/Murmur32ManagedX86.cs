using System;
using System.Security.Cryptography;

namespace Flare.Util.Murmur;

/// <summary>
/// MurmurHash3, x86 32-bit variant, with the given seed; the hash is written little-endian.
/// </summary>
internal class Murmur32ManagedX86 : HashAlgorithm
{
    const uint C1 = 0xcc9e2d51, C2 = 0x1b873593;

    readonly uint _seed;
    uint _h;
    int _length;
    readonly byte[] _tail = new byte[4];
    int _tailCount;

    public Murmur32ManagedX86(uint seed)
    {
        _seed = seed;
        HashSizeValue = 32;
        Initialize();
    }

    public override void Initialize()
    {
        _h = _seed;
        _length = 0;
        _tailCount = 0;
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        _length += cbSize;
        var i = ibStart;
        var end = ibStart + cbSize;
        while (i < end)
        {
            _tail[_tailCount++] = array[i++];
            if (_tailCount == 4)
            {
                Mix(BitConverter.ToUInt32(_tail, 0));
                _tailCount = 0;
            }
        }
    }

    void Mix(uint k)
    {
        k *= C1;
        k = (k << 15) | (k >> 17);
        k *= C2;
        _h ^= k;
        _h = (_h << 13) | (_h >> 19);
        _h = _h * 5 + 0xe6546b64;
    }

    protected override byte[] HashFinal()
    {
        uint k = 0;
        switch (_tailCount)
        {
            case 3: k ^= (uint)_tail[2] << 16; goto case 2;
            case 2: k ^= (uint)_tail[1] << 8; goto case 1;
            case 1:
                k ^= _tail[0];
                k *= C1;
                k = (k << 15) | (k >> 17);
                k *= C2;
                _h ^= k;
                break;
        }

        var h = _h ^ (uint)_length;
        h ^= h >> 16;
        h *= 0x85ebca6b;
        h ^= h >> 13;
        h *= 0xc2b2ae35;
        h ^= h >> 16;
        return BitConverter.GetBytes(h);
    }
}
