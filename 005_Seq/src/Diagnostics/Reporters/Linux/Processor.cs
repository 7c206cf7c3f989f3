/*
 * Runs lscpu and, when it exits with code zero, parses its output into a label-to-value
 * dictionary; any other exit code gives null and false.
 */
using System.Collections.Generic;
using System.IO;
using Seq.Engine.Internal.OS;

namespace Seq.Diagnostics.Reporters.Linux;

public class Processor
{
    public static bool TryGetProcessorStats(out Dictionary<string, string>? information)
    {
        var result = CaptiveProcess.Run("lscpu", null, out var stdout, out var stderr);

        if (result == 0)
        {
            information = ProcessorStatParser.Parse(new StringReader(stdout));
            return true;
        }

        information = null;
        return false;
    }
}
