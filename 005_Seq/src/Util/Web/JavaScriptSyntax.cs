using System.Text;

namespace Seq.Util.Web;

static class JavaScriptSyntax
{
    public static string EncodeUntrustedJavaScriptString(this string s)
    {
        var sb = new StringBuilder();

        sb.Append('\"');
        foreach (var c in s)
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                sb.Append(c);
                continue;
            }

            // Each UTF-16 unit is escaped on its own, so a surrogate pair becomes two escapes,
            // which JavaScript rejoins.
            sb.Append($"\\u{((ushort)c):x4}");
        }

        sb.Append('\"');
        return sb.ToString();
    }
}
