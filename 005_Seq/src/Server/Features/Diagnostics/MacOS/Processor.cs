/*
 * Queries sysctl for CPU details in one of two forms: six selected values mapped onto fixed
 * display keys, or the full raw hw and machdep listing. Both methods report false and null unless
 * sysctl exits with zero.
 */
using Seq.Engine.Internal.OS;

namespace Seq.Server.Features.Diagnostics.MacOS;

public class Processor
{
    public static bool TryGetProcessorStats(out Dictionary<string, string>? information)
    {
        if (CaptiveProcess.Run("sysctl",
            "-n machdep.cpu.brand_string machdep.cpu.cores_per_package machdep.cpu.logical_per_package hw.cpufrequency_max machdep.cpu.features machdep.cpu.leaf7_features",
            out var output, out _) == 0)
        {
            // With -n, sysctl prints only the values, one per line in the order requested, so each
            // index below maps to one named key; output with fewer than six lines would throw an
            // index exception here.
            var values = output.Split("\n");

            information = new Dictionary<string, string>();
            information.Add("Description", values[0]);
            information.Add("Cores", values[1]);
            information.Add("Enabled Cores", values[1]);
            information.Add("Logical Processors", values[2]);
            information.Add("Maximum Clock Speed", values[3]);
            information.Add("Supports SSE4.2", values[4].Contains("sse4.2", StringComparison.OrdinalIgnoreCase) ? "Yes" : "No");
            information.Add("Supports AVX2", values[5].Contains("avx2", StringComparison.OrdinalIgnoreCase) ? "Yes" : "No");
            return true;
        }

        information = null;
        return false;
    }

    public static bool TryGetProcessorStatsRaw(out string? information)
    {
        if (CaptiveProcess.Run("sysctl", "-a hw machdep", out var output, out _) == 0)
        {
            information = output;
            return true;
        }

        information = null;
        return false;
    }
}
