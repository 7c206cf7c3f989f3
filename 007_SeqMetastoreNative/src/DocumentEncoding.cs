/*
 * Converts document JSON text to and from UTF-8 bytes, using one shared encoding that writes no
 * byte-order mark.
 */
using System;
using System.Text;

namespace Seq.Metastore.Native;

static class DocumentEncoding
{
    static readonly Encoding _encoding = new UTF8Encoding(false);

    public static byte[] Encode(string s)
    {
        return _encoding.GetBytes(s);
    }

    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        return _encoding.GetString(bytes);
    }
}
