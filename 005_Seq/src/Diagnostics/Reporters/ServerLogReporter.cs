/*
 * Copies the tail of the server's own rolling log files into a text section of the diagnostic
 * report. The path format and filename regex come from the diagnostics and hosting configuration.
 * Matching files are read whole, starting with the last name, until more than MaximumLogLines
 * lines are held. The kept files are then written back in name order, with the oldest surplus
 * lines skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Seq.Cli.Diagnostics;
using Seq.Config;
using Seq.Diagnostics.Reports;
using Seq.Web.Host;

namespace Seq.Diagnostics.Reporters;

class ServerLogReporter : IDiagnosticReporter
{
    const int MaximumLogLines = 5000;

    readonly SeqDiagnosticsConfig _diagnosticsConfig;
    readonly HostingConfiguration _hostingConfiguration;

    public ServerLogReporter(SeqDiagnosticsConfig diagnosticsConfig, HostingConfiguration hostingConfiguration)
    {
        _diagnosticsConfig = diagnosticsConfig ?? throw new ArgumentNullException(nameof(diagnosticsConfig));
        _hostingConfiguration = hostingConfiguration ?? throw new ArgumentNullException(nameof(hostingConfiguration));
    }
    
    public void Report(DiagnosticReport report)
    {
        var logFilePathFormat = DefaultLoggerConfiguration.GetRollingLogFilePathFormat(_diagnosticsConfig.InternalLogPath, _hostingConfiguration.InstanceName);
        var filenameMatcher = DefaultLoggerConfiguration.GetRollingLogFileRegex(_diagnosticsConfig.InternalLogPath, _hostingConfiguration.InstanceName);

        var filenameFormatDirectory = Path.GetDirectoryName(logFilePathFormat) ?? ".";
        
        // Sorting by full path puts the files in name order; the loop below walks them in reverse,
        // so the file that sorts last is read first.
        var filenames = Directory.GetFiles(filenameFormatDirectory)
            .Where(fn => filenameMatcher.IsMatch(Path.GetFileName(fn) ?? ""))
            .OrderBy(fn => fn)
            .ToArray();

        var lineCount = 0;
        var lineGroups = new List<List<string>>();

        foreach (var filename in filenames.Reverse())
        {
            var lines = new List<string>();
            lineGroups.Add(lines);

            // FileShare.ReadWrite lets the file be opened while the server's logger still has it
            // open for writing.
            using var inputStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(inputStream);

            var nextLine = reader.ReadLine();
            while (nextLine != null)
            {
                ++lineCount;
                lines.Add(nextLine);
                nextLine = reader.ReadLine();
            }
            
            // The limit is checked only after a whole file has been read, so lineCount can end
            // above MaximumLogLines; the excess is trimmed when writing.
            if (lineCount > MaximumLogLines)
                break;
        }

        using var sectionWriter = report.BeginTextSection($"Server Log (up to {MaximumLogLines} entries)");

        // Example: files A (3000 lines) and B (4000 lines) in name order. B is read first (4000),
        // then A raises the total to 7000 and ends the loop, so 2000 lines are skipped here. Those
        // are the first 2000 of A, which leaves A's last 1000 lines followed by all of B. At 5000
        // lines or fewer this value is zero or negative, and nothing is skipped.
        var linesToSkip = lineCount - MaximumLogLines;

        foreach (var group in lineGroups.Cast<List<string>>().Reverse())
        {
            for (var i = 0; i < group.Count; ++i)
            {
                if (linesToSkip > 0)
                    linesToSkip--;
                else
                    sectionWriter.WriteLine(group[i]);
            }
        }
    }

    public int Order => 103;
}
