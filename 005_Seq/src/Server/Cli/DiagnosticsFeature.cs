/*
 * Holds the internal logging options, a minimum level that defaults to Information and an optional
 * server URI for internal events, and applies both to a Serilog LoggerConfiguration.
 */
using Seq.Server.Cli.Processing;
using Serilog;
using Serilog.Events;

namespace Seq.Server.Cli
{
    class DiagnosticsFeature : CommandFeature
    {
        public DiagnosticsFeature()
        {
            Level = LogEventLevel.Information;
        }

        public string LogToUri { get; private set; }
        public LogEventLevel Level { get; private set; }

        public override void Enable(OptionSet options)
        {
            options.Add(
                "diagnostics=",
                "Set Seq's internal logging level; used when troubleshooting Seq itself",
                v => Level = (LogEventLevel) System.Enum.Parse(typeof(LogEventLevel), v, true));

            options.Add(
                "log-to=",
                "Send Seq's internal log messages to the specified Seq server URI; used when troubleshooting Seq itself.",
                v => LogToUri = v);
        }

        public void ApplyTo(LoggerConfiguration config)
        {
            config.MinimumLevel.Is(Level);

            // Without log-to, only the level is applied and no sink is added here.
            if (LogToUri != null)
                config.WriteTo.Seq(LogToUri);
        }
    }
}
