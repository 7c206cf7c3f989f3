using System.Security.Cryptography;
using System.Text;

namespace Seq.Util.Avatars;

static class Gravatar
{
    // Gravatar requests MD5(emailAddress.trim().toLowerCase()) in the hash=xxx param of a request
    // See https://en.gravatar.com/site/implement/avatars/
    public static string GetUrl(string emailAddress)
    {
        // Trimming and lower-casing make address variants that differ only in case or surrounding
        // spaces map to the same avatar.
        return "https://gravatar.com/avatar/" + MD5HexString(emailAddress.Trim().ToLowerInvariant());
    }

    // Converts a given string into a hexadecimal string
    static string MD5HexString(string input, string salt = "")
    {
        using var provider = MD5.Create();
        var data = input.Trim() + salt;
        // Encoding.Default is UTF-8 on .NET Core and later, so non-ASCII addresses hash by their
        // UTF-8 bytes.
        var bytes = provider.ComputeHash(Encoding.Default.GetBytes(data));
        var result = new StringBuilder();

        foreach (var value in bytes)
        {
            result.Append(value.ToString("x2"));
        }
        return result.ToString();
    }
}
