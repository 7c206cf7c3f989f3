/*
 * Writes Program.Version to the output writer and returns exit code 0; it takes no options.
 */
using System;
using System.IO;
using Seq.Cli.Platform;
namespace Seq.Server.Cli.Platform.Commands
{
    [Command("version", "Print the current executable version")]
    class VersionCommand : Command
    {
        protected override int Run(TextWriter cout)
        {
            cout.WriteLine(Program.Version);
            return 0;
        }
    }
}
