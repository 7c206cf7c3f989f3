/*
 * Computes a 32-bit message-template hash by running a managed 32-bit Murmur hash over the
 * template's UTF-8 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Murmur;

namespace Seq.Storage.Serilog
{
    public static class MessageTemplateHash
    {
        public static uint CalculateFrom(string messageTemplate)
        {
            if (messageTemplate == null) throw new ArgumentNullException("messageTemplate");
            var utf8 = Encoding.UTF8.GetBytes(messageTemplate);
            var hashed = MurmurHash.Create32(managed: true).ComputeHash(utf8);
            if (hashed.Length != 4) throw new InvalidOperationException("4 bytes expected from hash.");
            // The four bytes are read in the machine's byte order.
            return BitConverter.ToUInt32(hashed, 0);
        }
    }
}
