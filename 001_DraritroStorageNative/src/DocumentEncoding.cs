/*
 * Converts between strings and UTF-8 bytes with no byte-order mark. Document JSON is written and
 * read back in this form.
 */
using System.Text;

namespace Draritro.Storage.Native;

internal static class DocumentEncoding
{
    private static readonly Encoding _encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    public static byte[] Encode(string s)
    {
        return _encoding.GetBytes(s);
    }

    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        return _encoding.GetString(bytes);
    }
}
