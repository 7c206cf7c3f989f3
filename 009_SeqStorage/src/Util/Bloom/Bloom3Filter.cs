/*
 * A fixed-size Bloom filter over strings that sets three bits per value, one from each of three
 * hash functions, in a byte array that callers may supply or read back through Bytes.
 * MayContain(string) returns false only when one of the value's bits is clear, so a true answer
 * may be a false positive. MayContain(Bloom3Filter) checks that every bit set in another filter is
 * also set here. That check compares the two arrays byte by byte, so both filters need the same
 * size.
 */
using System;
using System.Collections;
using System.Linq;
using Seq.Storage.Structured;

namespace Seq.Storage.Util.Bloom
{
    class Bloom3Filter
    {
        readonly byte[] _bytes;
        readonly int _byteLength;

        public Bloom3Filter(int sizeBytes)
            : this(new byte[sizeBytes])
        {
            
        }

        public Bloom3Filter(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            if (bytes.Length == 0)
                throw new ArgumentOutOfRangeException("bytes");

            _bytes = bytes;
            _byteLength = bytes.Length;
        }

        public byte[] Bytes { get { return _bytes; } } 

        public void Add(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            Set(Hash1(value));
            Set(Hash2(value));
            Set(Hash3(value));
        }

        public bool MayContain(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            return Has(Hash1(value))
                && Has(Hash2(value))
                && Has(Hash3(value));
        }

        public bool MayContain(Bloom3Filter query)
        {
            if (query == null)
                throw new ArgumentNullException("query");

            // The loop runs over this filter's length, so the query array must be at least as
            // long; any extra query bytes are not examined.
            for (int i = 0; i < _byteLength; i++)
            {
                var thisByte = _bytes[i];
                var queryByte = query._bytes[i];
                // The query's bits must be a subset of this byte's: this 0b1011 with query 0b0011
                // gives 0b0011, a match, while query 0b0100 gives 0, so the result is false.
                if ((thisByte & queryByte) != queryByte)
                    return false;
            }

            return true;
        }

        void Set(uint hash)
        {
            int bitInByte, byteIndex;
            Locate(hash, out byteIndex, out bitInByte);

            var target = _bytes[byteIndex];
            int bitPattern = 1 << bitInByte;
            target |= (byte) bitPattern;

            _bytes[byteIndex] = target;
        }

        bool Has(uint hash)
        {
            int bitInByte, byteIndex;
            Locate(hash, out byteIndex, out bitInByte);

            var target = _bytes[byteIndex];
            var bit = (target >> bitInByte) & 1;

            return bit != 0;
        }

        void Locate(uint hash, out int byteIndex, out int bitInByte)
        {
            int byteLength = _bytes.Length;
            int bitLength = byteLength * 8;
            // Example: with 4 bytes there are 32 bits, and hash 77 gives offset 77 % 32 = 13,
            // which is byte 1, bit 5.
            int bitOffset = unchecked((int) (hash % bitLength));
            byteIndex = bitOffset / 8;
            bitInByte = bitOffset % 8;
        }

        /// <summary>
        /// Jenkins one-at-a-time mixing over the string's UTF-16 chars; unchecked lets every
        /// addition and shift wrap modulo 2^32.
        /// </summary>
        static uint Hash1(string value)
        {
            unchecked
            {
                uint hash = 0;
                for (var i = 0; i < value.Length; i++)
                {
                    hash += value[i];
                    hash += hash << 10;
                    hash ^= hash >> 6;
                }
                hash += hash << 3;
                hash ^= hash >> 11;
                hash += hash << 15;
                return hash;
            }
        }

        static uint Hash2(string value)
        {
            return unchecked((uint)value.GetHashCode());
        }

        static uint Hash3(string value)
        {
            return EventTypeHash.CalculateFrom(value);
        }

        public double FillRatio()
        {
            // Every byte contributes 8 bits, so 3 set bits in a 1-byte filter gives 3 / 8 = 0.375.
            var bitArray = new BitArray(_bytes);
            var allBits = bitArray.Length;
            var setBits = bitArray.Cast<bool>().Count(b => b);

            return (double)setBits / allBits;
        }
    }
}
