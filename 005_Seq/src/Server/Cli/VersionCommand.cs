/*
 * Prints the informational version of the assembly that defines this command to the given writer,
 * then returns exit code zero.
 */
using System.IO;
using System.Reflection;
using Seq.Server.Cli.Processing;

namespace Seq.Server.Cli
{
    [Command("version", "Print the current Seq server version")]
    class VersionCommand : Command
    {
        protected override int Run(TextWriter cout)
        {
            // Uses the assembly that defines this type rather than the process entry assembly.
            var version = GetType().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            cout.WriteLine(version);
            return 0;
        }
    }
}
