/*
 * Runs lscpu and parses its output into key/value pairs only when it exits with code zero; any
 * other exit code yields false and null.
 */
using Seq.Engine.Internal.OS;

namespace Seq.Server.Features.Diagnostics.Linux;

public class Processor
{
    public static bool TryGetProcessorStats(out Dictionary<string, string>? information)
    {
        if (CaptiveProcess.Run("lscpu", null, out var output, out _) == 0)
        {
            information = ProcessorStatParser.Parse(new StringReader(output));
            return true;
        }

        information = null;
        return false;
    }
}
