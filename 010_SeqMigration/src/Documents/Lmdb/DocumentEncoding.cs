/*
 * Converts between strings and UTF-8 bytes without a byte-order mark, for LMDB keys and values.
 */
using System;
using System.Text;

namespace Seq.Migration.Documents.Lmdb;

static class DocumentEncoding
{
    public static byte[] Encode(string s)
    {
        return _encoding.GetBytes(s);
    }

    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        return _encoding.GetString(bytes);
    }
    
    static readonly Encoding _encoding = new UTF8Encoding(false);
}
