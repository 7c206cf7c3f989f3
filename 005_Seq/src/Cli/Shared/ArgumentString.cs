/*
 * Turns null, empty or whitespace-only argument text into null, and trims any other text.
 */
namespace Seq.Cli.Shared
{
    static class ArgumentString
    {
        public static string Normalize(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            return s.Trim();
        }
    }
}
