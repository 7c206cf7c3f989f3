/*
 * Appends the last lines of a set of rolling files to a diagnostic report as one text section. It
 * picks files in the path format's directory whose names match a regex built from that format and
 * sorts them ordinally. It then reads them from last to first until it holds more than the line
 * limit, and writes the kept lines back in ordinal file order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Seq.Cli.Diagnostics;
using Seq.Diagnostics.Reports;

namespace Seq.Diagnostics.Reporters;

static class RollingFileTail
{
    public static void Write(DiagnosticReport report, string title, string pathFormat, int maxEntries)
    {
        var filenamePrefix = Path.GetDirectoryName(pathFormat) ?? ".";
        var filenameMatcher = DefaultLoggerConfiguration.GetRollingFileRegex(pathFormat);

        // A missing directory yields no files, but an empty section is still written.
        var filenames = (!Directory.Exists(filenamePrefix) ? Array.Empty<string>() :
            Directory.GetFiles(filenamePrefix)
                .Where(fn => filenameMatcher.IsMatch(Path.GetFileName(fn)))
                .OrderBy(fn => fn, StringComparer.Ordinal)
                .ToArray());

        // Discover the total lines that we'll read if we're allowed to.
        var total = 0;
        var bufs = new List<List<string>>();
        foreach (var filename in filenames.Reverse())
        {
            var buf = new List<string>();
            bufs.Add(buf);

            // FileShare.ReadWrite lets this read files that a logger still has open for writing.
            using var fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var streamReader = new StreamReader(fileStream);
            for (var line = streamReader.ReadLine(); line != null; line = streamReader.ReadLine())
            {
                total++;
                buf.Add(line);
            }

            // Whole files are buffered, so the last one read can overshoot the limit; the surplus
            // is trimmed below.
            if (total > maxEntries)
                break;
        }

        using var writer = report.BeginTextSection($"{title} (up to {maxEntries} entries)");

        // Write only the total lines that we're allowed to.
        var skip = total - maxEntries;
        foreach (var buf in bufs.Reverse<List<string>>())
        {
            for (var i = 0; i < buf.Count; i++)
            {
                if (skip > 0)
                {
                    skip--;
                    continue;
                }

                writer.WriteLine(buf[i]);
            }
        }
    }
}
