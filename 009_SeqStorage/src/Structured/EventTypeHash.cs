/*
 * Derives a 32-bit event type value from a message template by hashing its UTF-8 bytes with 32-bit
 * MurmurHash, then reading the four hash bytes as a uint in the machine's byte order.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Murmur;
using Seq.Storage.Util.IO;

namespace Seq.Storage.Structured
{
    public static class EventTypeHash
    {
        public static uint CalculateFrom(string messageTemplate)
        {
            if (messageTemplate == null)
                throw new ArgumentNullException("messageTemplate");

            var utf8 = Encoding.UTF8.GetBytes(messageTemplate);
            var hash = MurmurHash.Create32().ComputeHash(utf8);
            if (hash.Length != 4)
                throw new InvalidOperationException("4 bytes expected from hash.");

            return BitConverter.ToUInt32(hash, 0);
        }
    }
}
