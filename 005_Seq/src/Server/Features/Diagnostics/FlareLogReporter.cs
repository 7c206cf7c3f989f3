/*
 * Appends the tail of the instance's flare log file to a diagnostic report. The path comes from
 * the configured internal log path and the instance name. The whole file is read into memory line
 * by line, then only the last MaxEntries lines are written to a text section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Seq.Cli.Diagnostics;
using Seq.Config;
using Seq.Server.Features.Diagnostics.Reporting;
using Seq.Server.Web.Host;

namespace Seq.Server.Features.Diagnostics
{
    class FlareLogReporter : IDiagnosticReporter
    {
        const int MaxEntries = 5000;

        readonly SeqDiagnosticsConfig _diagnosticsConfig;
        readonly HostingConfiguration _hostingConfiguration;

        public FlareLogReporter(SeqDiagnosticsConfig diagnosticsConfig, HostingConfiguration hostingConfiguration)
        {
            _diagnosticsConfig = diagnosticsConfig ?? throw new ArgumentNullException(nameof(diagnosticsConfig));
            _hostingConfiguration = hostingConfiguration ?? throw new ArgumentNullException(nameof(hostingConfiguration));
        }

        public void Report(DiagnosticReport report)
        {
            var path = DefaultLoggerConfiguration.GetFlareLogFilePath(_diagnosticsConfig.InternalLogPath, _hostingConfiguration.InstanceName);
            // With no log file, no section is added to the report.
            if (!File.Exists(path))
                return;

            var logs = new List<string>();
            // FileShare.ReadWrite lets the file be read while another writer still holds it open.
            using (var innerFile = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var innerReader = new StreamReader(innerFile))
            {
                var line = innerReader.ReadLine();
                while (line != null)
                {
                    logs.Add(line);
                    line = innerReader.ReadLine();
                }
            }

            using var textSection = report.BeginTextSection($"Native Storage Log (up to {MaxEntries} entries)");
            // Lines to drop from the front: 5,200 lines gives 200 skipped and the last 5,000
            // written; at 5,000 or fewer lines, skip is zero or negative and every line is
            // written.
            var skip = logs.Count - MaxEntries;
            for (var i = 0; i < logs.Count; ++i)
            {
                if (skip > 0)
                {
                    --skip;
                    continue;
                }
                
                textSection.WriteLine(logs[i]);
            }
        }

        public int Order => 102;
    }
}
