/*
 * Hashes a message template to a 32-bit value by running its UTF-8 bytes through a seed-zero
 * 32-bit Murmur hash, so equal templates give equal numbers.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Flare.Util.Murmur;

namespace Flare.Semantics
{
    public static class EventTypeHash
    {
        public static uint CalculateFrom(string messageTemplate)
        {
            if (messageTemplate == null)
                throw new ArgumentNullException(nameof(messageTemplate));

            var textBytes = Encoding.UTF8.GetBytes(messageTemplate);
            var hashImpl = new Murmur32ManagedX86(0);
            var hashBytes = hashImpl.ComputeHash(textBytes);
            if (hashBytes.Length != 4)
                throw new InvalidOperationException("4 bytes expected from hash.");

            // BitConverter reads the four hash bytes in the machine's byte order.
            return BitConverter.ToUInt32(hashBytes, 0);
        }
    }
}
