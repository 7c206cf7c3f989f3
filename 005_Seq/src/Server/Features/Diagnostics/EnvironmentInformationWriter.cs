using System;
using System.Linq;
using System.Management;
using Seq.Server.Features.Diagnostics.Reporting;
using Serilog;

namespace Seq.Server.Features.Diagnostics
{
    /// <summary>
    /// Reports the Seq version, .NET runtime version and OS caption, and also provides the startup
    /// log line.
    /// </summary>
    class EnvironmentInformationWriter : IDiagnosticReporter
    {
        public static void WriteEnvironmentInformation()
        {
            var logger = Log.ForContext<EnvironmentInformationWriter>();
            logger.Information("Seq {SeqVersion} running on OS {OSCaption}", Program.Version, GetOSDescription());
        }

        static string GetOSDescription()
        {
            // WMI can fail or be unavailable. Any exception, including an empty instance list from
            // First(), falls back to a generic name so reporting and startup logging still
            // proceed.
            try
            {
                using var mbs = new ManagementClass("Win32_OperatingSystem");
                
                var mos = mbs.GetInstances();
                return (string)mos.Cast<ManagementObject>().First().GetPropertyValue("Caption");
            }
            catch
            {
                return "Windows";
            }
        }

        void IDiagnosticReporter.Report(DiagnosticReport report)
        {
            using (var s = report.BeginDataSection("System"))
            {
                s.WriteData("Seq Version", Program.Version);
                s.WriteData(".NET Version", Environment.Version);
                s.WriteData("Operating System", GetOSDescription());
            }
        }

        int IDiagnosticReporter.Order => 1;
    }
}
