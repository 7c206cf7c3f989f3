/*
 * Writes one information event with the program version and an OS caption read from the WMI
 * Win32_OperatingSystem class.
 */
using System.Management;
using Serilog;

namespace Seq.Diagnostics.Logging;

static class EnvironmentInformationWriter
{
   public static void WriteEnvironmentInformation() {
      var log = Log.ForContext(typeof(EnvironmentInformationWriter));
      log.Information("Seq {SeqVersion} running on OS {OSCaption}", Program.Version, GetOSDescription());
   }

   public static string GetOSDescription() {
      try {
         using var osManagement = new ManagementClass("Win32_OperatingSystem");
         var props = osManagement.GetInstances().Cast<ManagementObject>().First();
         return (string)props.GetPropertyValue("Caption");
      }
      catch {
         return "Windows";
      }
   }
}
