/*
 * Reports a warning-level system status message once the host has been found to be an unsupported
 * environment. CheckNow inspects environment variables and records the environment's name, and
 * TryGetSystemStatusMessage builds its message from that name, so it reports nothing until a check
 * has matched.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Diagnostics.Status;
using Serilog.Events;

namespace Seq.Diagnostics.Host;

class UnsupportedEnvironmentDetector : ISystemStatusMessageProvider
{
   /// <summary>
   /// Volatile so that a name recorded by CheckNow on one thread is seen by status readers on
   /// another. Nothing in this class resets it to null.
   /// </summary>
   volatile string? _unsupportedEnvironmentName;

   public string Name => "Host environment";

   public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
   {
      if (_unsupportedEnvironmentName is not null)
      {
         systemStatusMessage = new SystemStatusMessage(LogEventLevel.Warning,
            $"{_unsupportedEnvironmentName} does not support features required for Seq to operate correctly; irrecoverable data corruption is likely to occur.");
         return true;
      }

      systemStatusMessage = null;
      return false;
   }

   public void CheckNow()
   {
      if (_unsupportedEnvironmentName is not null)
         return;

      // For instance; Azure Container Apps

      if (IsSet(Environment.GetEnvironmentVariable("CONTAINER_APP_NAME"))
          && IsSet(Environment.GetEnvironmentVariable("CONTAINER_APP_ENV_DNS_SUFFIX")))
         _unsupportedEnvironmentName = "Azure Container Apps";
   }

   /// <summary>
   /// Both a null result, meaning the variable is unset, and an empty value count as not set, and
   /// both variables must be set for a match.
   /// </summary>
   static bool IsSet(string? environmentVariableName) =>
      !string.IsNullOrEmpty(environmentVariableName);
}
