/*
 * Reads a line of secret input from the console without echoing it.
 */
using System;
using System.Text;

namespace Seq.Cli.Shared
{
    static class ConsoleOperations
    {
        public static string ReadSensitiveString()
        {
            // Console.ReadKey cannot be used on redirected input, so the whole line is read as-is
            // and, unlike the key path, is not trimmed.
            if (Console.IsInputRedirected)
            {
                return Console.ReadLine();
            }

            var str = new StringBuilder();
            var keyInfo = Console.ReadKey(true);
            while (keyInfo.Key != ConsoleKey.Enter)
            {
                if (keyInfo.Key == ConsoleKey.Backspace)
                {
                    if (str.Length > 0)
                        str.Remove(str.Length - 1, 1);
                }
                else if ((keyInfo.Modifiers & (ConsoleModifiers.Control | ConsoleModifiers.Alt)) == 0)
                {
                    // Control and Alt chords are ignored, so only plain or Shift-modified
                    // characters end up in the result.
                    str.Append(keyInfo.KeyChar);
                }

                keyInfo = Console.ReadKey(true);
            }

            return str.ToString().Trim();
        }
    }
}
