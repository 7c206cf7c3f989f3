/*
 * Runs seq.exe, found relative to this assembly, through CaptiveProcess with output and error
 * sinks supplied by the caller; the default-instance check captures the list command's output and
 * scans it.
 */
using System;
using System.IO;
using System.Linq;
using Seq.Administration.Util;

namespace Seq.Administration
{
    static class SeqExeUtility
    {
        public static int Run(string args, Action<string> writeOutput, Action<string> writeError)
        {
            var assemblyPath = Path.GetFullPath(typeof(SeqExeUtility).Assembly.Location);
            var assemblyFolder = Path.GetDirectoryName(assemblyPath) ?? ".";

            // Tries the folder above this assembly first, then falls back to the server project's
            // Debug build path.
            var seqExePath = Path.Combine(assemblyFolder, @"..\seq.exe");
            if (!File.Exists(seqExePath))
                seqExePath = Path.Combine(assemblyFolder, @"..\..\..\Seq.Server\bin\Debug\seq.exe");

            return CaptiveProcess.Run(seqExePath, args + " --nologo", writeOutput, writeError);
        }

        public static bool DefaultInstanceIsInstalled()
        {
            var output = new StringWriter();
            var exitCode = Run("list --nologo", output.WriteLine, _ => { });
            // A failed list run counts as not installed, and its error output is discarded.
            if (exitCode != 0)
                return false;
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Any(l => l.StartsWith("* [Default]"));
        }
    }
}
