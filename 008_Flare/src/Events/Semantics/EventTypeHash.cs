/*
 * Derives a 32-bit event type from a message template. It hashes the template's UTF-8 bytes with a
 * zero-seeded 32-bit Murmur hash, so the same template text always yields the same number.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Flare.Util.Murmur;

namespace Flare.Events.Semantics
{
    public static class EventTypeHash
    {
        public static uint CalculateFrom(string messageTemplate)
        {
            if (messageTemplate == null)
            {
                throw new ArgumentNullException(nameof(messageTemplate));
            }
            
            byte[] utf = Encoding.UTF8.GetBytes(messageTemplate);

            Murmur32ManagedX86 x = new Murmur32ManagedX86(seed: 0);
            byte[] hash = x.ComputeHash(utf);

            if (hash.Length != 4)
            {
                throw new InvalidOperationException("4 bytes expected from hash.");
            }

            // The four hash bytes are read in the machine's byte order.
            return BitConverter.ToUInt32(hash, 0);
        }
    }
}
