/*
 * Adds ingestion rate counters to the shared performance counters. Report writes the last-minute
 * rates of these counters and of the inherited write-time and query counters as one data section,
 * along with two derived averages.
 */
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Queries;
using Seq.Server.Features.Diagnostics.Reporting;

namespace Seq.Server.Features.Diagnostics;

public class SharedPerformanceCounters : PerformanceCounters, IDiagnosticReporter
{
    // "Arrived" relates to the number of events that were successfully posted
    // to the server.
    // "Ingested" relates to the events that passed through ingestion,
    // were successfully indexed and written to the store.
    public RateCounter ArrivedEvents { get; } = new();
    public RateCounter IngestedEvents { get; } = new();
    public RateCounter IngestedBytes { get; } = new();
    public RateCounter InvalidPayloads { get; } = new();
    public RateCounter UnauthorizedPayloads { get; } = new();

    public void Report(DiagnosticReport report)
    {
        using var section = report.BeginDataSection("Storage Performance Counters (Last Minute)");

        // Events, bytes and write time are each read once here, so both derived figures below use
        // the same readings.
        var ingestedEventsPerMinute = IngestedEvents.RatePerMinute;
        var ingestedBytesPerMinute = IngestedBytes.LongRatePerMinute;
        var timeWritingMillsPerMinute = WriteTimeMilliseconds.RatePerMinute;

        section.WriteData("Invalid Payloads", InvalidPayloads.RatePerMinute);
        section.WriteData("Unauthorized Payloads", UnauthorizedPayloads.RatePerMinute);
        section.WriteData("Events Arrived", ArrivedEvents.RatePerMinute);
        section.WriteData("Events Ingested", ingestedEventsPerMinute);
        section.WriteData("Ingested Data (bytes)", ingestedBytesPerMinute);
        // Bytes per event, reported as zero when no events were ingested so that nothing is
        // divided by zero; e.g. 6,000,000 bytes over 3,000 events gives 2,000.
        section.WriteData(
            "Average Event Body (bytes)",
            ingestedEventsPerMinute == 0 ? 0 : ingestedBytesPerMinute / ingestedEventsPerMinute);
        section.WriteData("Total Disk Write Time (ms)", WriteTimeMilliseconds.RatePerMinute);
        // Multiplying by 1000 turns milliseconds into seconds, and the divisor is the time spent
        // writing rather than clock time; e.g. 6,000,000 bytes in 1,500 ms gives 4,000,000
        // bytes/second. Zero write time reports zero.
        section.WriteData(
            "Write Throughput (bytes/second)",
            timeWritingMillsPerMinute == 0 ? 0 : ingestedBytesPerMinute * 1000 / timeWritingMillsPerMinute);
        section.WriteData(
            "Queries Executed",
            DataStoreQueries.RatePerMinute);
    }

    public int Order => 18;
}
