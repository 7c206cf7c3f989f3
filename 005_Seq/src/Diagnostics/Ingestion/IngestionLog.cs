/*
 * Keeps one process-wide logger for ingestion diagnostics. Each event goes to a 100-event
 * in-memory buffer, read back through Read, and on to the global Serilog logger. ForEndpoint and
 * ForPrincipal tag events with the endpoint type and the principal's id, delegating user and name.
 */
using System.Collections;
using Seq.Features.Security;
using Seq.Diagnostics.Logging;
using Serilog;
using Serilog.Events;

namespace Seq.Diagnostics.Ingestion;

static class IngestionLog
{
   const int Capacity = 100;

   static readonly InMemorySink _sink;

   static IngestionLog() {
      _sink = new InMemorySink(Capacity);

      // The buffer receives every level from Verbose up, while the global logger still applies its
      // own level filtering.
      Log = new LoggerConfiguration()
         .MinimumLevel.Verbose()
         .WriteTo.Sink(_sink)
         .WriteTo.Logger(global::Serilog.Log.Logger)
         .CreateLogger();
   }

   public static ILogger Log { get; }

   public static IEnumerable<LogEvent> Read() => _sink.Read();

   public static ILogger ForEndpoint<TEndpoint>(ISeqPrincipal principal) =>
      Log.ForContext<TEndpoint>().ForPrincipal(principal);

   public static ILogger ForPrincipal(this ILogger log, ISeqPrincipal principal) =>
      log
         .ForContext("PrincipalId", principal.Id)
         .ForContext("OnBehalfOfUserId", principal.OnBehalfOfUserId)
         .ForContext("PrincipalName", principal.ToString());
}
