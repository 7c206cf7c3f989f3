using System;
using System.IO;
using Seq.Cli.Platform;
using Seq.Config;
using Seq.Util.Cryptography;

namespace Seq.Cli.Config
{
    /// <summary>
    /// The password is read from standard input, so it never appears in a command line.
    /// </summary>
    [Command("config", "hash", "Read a password from `STDIN` and print a salted hash of it, for the `firstRun.adminPasswordHash` field")]
    class HashCommand : Command
    {
        protected override int Run(TextWriter cout)
        {
            var password = Console.In.ReadToEnd().TrimEnd('\r', '\n');
            var salt = PasswordHash.GenerateSalt();
            cout.WriteLine(Encoding.Base64SaltedHashEncoding.ToBase64(PasswordHash.Calculate(password, salt), salt));
            return 0;
        }
    }
}
