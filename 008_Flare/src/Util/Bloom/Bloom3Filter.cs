using System;
using Flare.Util;

namespace Flare.Util.Bloom
{
    // Suited for text lookups. Uses three hash functions: a shift-and-xor
    // hash over the char codes, the string hash code, and one based on
    // length and the first char code.
    internal class Bloom3Filter
    {
        /// <summary>
        /// Shared by reference with Bytes and the caller's array; the filter never copies it, so
        /// writes through either side change the filter.
        /// </summary>
        private readonly byte[] _bytes;
        private readonly int _byteLength;

        public Bloom3Filter(int sizeBytes)
            : this(new byte[sizeBytes])
        {
        }

        public Bloom3Filter(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // An empty array is rejected because Locate would otherwise take a remainder by zero
            // bits.
            if (bytes.Length == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bytes));
            }

            _bytes = bytes;
            _byteLength = bytes.Length;
        }

        public byte[] Bytes => _bytes;

        public void Add(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            Set(Hash1(value));
            Set(Hash2(value));
            Set(Hash3(value));
        }

        public bool MayContain(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            return Has(Hash1(value)) && Has(Hash2(value)) && Has(Hash3(value));
        }

        /// <summary>
        /// True only if every bit set in query is also set here; for example 0b1010 against query
        /// 0b0010 passes, and against 0b0101 fails. The query array must be at least as long as
        /// this one.
        /// </summary>
        public bool MayContain(Bloom3Filter query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            for (var i = 0; i < _byteLength; i++)
            {
                var byte1 = _bytes[i];
                var byte2 = query._bytes[i];

                if ((byte1 & byte2) != byte2)
                {
                    return false;
                }
            }

            return true;
        }

        private void Set(uint hash)
        {
            Locate(hash, out var index, out var bit);
            var @byte = _bytes[index];
            var mask = 1 << bit;
            @byte = (byte) (@byte | mask);
            _bytes[index] = @byte;
        }

        private bool Has(uint hash)
        {
            Locate(hash, out var index, out var bit);

            return ((_bytes[index] >> bit) & 1) != 0;
        }

        private void Locate(uint hash, out int byteIndex, out int bitInByte)
        {
            // The hash is mapped to a bit position; with 16 bytes there are 128 bits, so hash 1000
            // gives 1000 % 128 = 104, which is byte 13, bit 0.
            var mod = (uint) (_bytes.Length * 8);
            // YES this may well be a biased hash, but you know, whatever :D
            // KEEP IN MIND: this is a simple fast filter that may produce
            // false positives. It is NOT supposed to be 100% accurate.
            var index = hash % mod;
            byteIndex = (int) index / 8;
            bitInByte = (int) index % 8;
        }

        private static uint Hash1(string value)
        {
            uint hash = 0;
            // The uint arithmetic wraps on overflow, since the project does not turn on checked
            // arithmetic here.
            for (var j = 0; j < value.Length; j++)
            {
                hash += value[j];
                hash += hash << 10;
                hash ^= hash >> 6;
            }

            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }

        private static uint Hash2(string value)
        {
            // Strings that have same hash1 (collide),
            // may just work out with this one...
            return (uint) value.GetHashCode();
        }

        private static uint Hash3(string value)
        {
            // This one is special, for cases where two strings
            // differ ONLY by length (then hash1-2 don't work)
            if (value.Length == 0)
            {
                // An empty string has no first char, so it always maps to this fixed value.
                return 371857150U; // some large integer
            }

            return (uint) Math.Pow(value.Length, (byte) value[0]);
        }

        public double FillRatio()
        {
            // Fraction of set bits; for example 3 set bits in a 16-byte filter give 3 / 128.
            return (double) BitOps.BitCount(_bytes) / (_bytes.Length * 8);
        }

        /// <summary>
        /// Clears the shared array in place with no locking, so no Add or MayContain may run at the
        /// same time.
        /// </summary>
        public void ResetSingleThreaded()
        {
            Array.Clear(_bytes, 0, _byteLength);
        }
    }
}
