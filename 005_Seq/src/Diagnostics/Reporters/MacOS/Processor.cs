/*
 * Gathers processor details on macOS by running sysctl. TryGetProcessorStats maps the output to
 * the keys that the macOS ProcessorStats.FromDictionary reads. TryGetProcessorStatsRaw returns the
 * whole hw and machdep listing unparsed. On a nonzero exit code, both methods give null and false.
 */
using System;
using System.Collections.Generic;
using Seq.Engine.Internal.OS;

namespace Seq.Diagnostics.Reporters.MacOS;

public class Processor
{
    public static bool TryGetProcessorStats(out Dictionary<string, string>? information)
    {
        var result = CaptiveProcess.Run("sysctl", "-n machdep.cpu.brand_string machdep.cpu.cores_per_package machdep.cpu.logical_per_package hw.cpufrequency_max machdep.cpu.features machdep.cpu.leaf7_features", out var stdout, out var stderr);

        if (result == 0)
        {
            // With -n, sysctl prints only values, one line per requested name in argument order,
            // so each index here matches the position of its name in the command.
            string[] batches = stdout.Split("\n");

            information = new Dictionary<string, string>();
            information.Add("Description", batches[0]);
            information.Add("Cores", batches[1]);
            // Both core entries come from cores_per_package.
            information.Add("Enabled Cores", batches[1]);
            information.Add("Logical Processors", batches[2]);
            information.Add("Maximum Clock Speed", batches[3]);
            // The two flag lines are searched as plain substrings, ignoring case, and each becomes
            // Yes or No.
            information.Add("Supports SSE4.2", batches[4].Contains("sse4.2", StringComparison.OrdinalIgnoreCase) ? "Yes" : "No");
            information.Add("Supports AVX2", batches[5].Contains("avx2", StringComparison.OrdinalIgnoreCase) ? "Yes" : "No");

            return true;
        }

        information = null;
        return false;
    }

    public static bool TryGetProcessorStatsRaw(out string? information)
    {
        var result = CaptiveProcess.Run("sysctl", "-a hw machdep", out var stdout, out var stderr);

        if (result == 0)
        {
            information = stdout;
            return true;
        }

        information = null;
        return false;
    }
}
