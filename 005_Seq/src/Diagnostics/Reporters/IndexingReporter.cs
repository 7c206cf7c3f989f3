/*
 * Counts the event store's indexes and sums their sizes, then writes both totals and the past
 * day's indexing time into an "Indexing" report section.
 */
using System;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.Diagnostics.Reports;

namespace Seq.Diagnostics.Reporters;

class IndexingReporter : IDiagnosticReporter
{
    readonly IEventStoreDiagnostics _eventStore;
    
    public IndexingReporter(IEventStoreDiagnostics eventStore)
    {
        _eventStore = eventStore;
    }

    public void Report(DiagnosticReport report)
    {
        var indexes = 0;
        // Unsigned 64-bit accumulator for the summed index sizes.
        var indexesSizeBytes = 0ul;
        // Totals are gathered before the section opens, and this enumeration can't be cancelled.
        foreach (var index in _eventStore.QueryAllIndexStatistics(CancellationToken.None))
        {
            ++indexes;
            indexesSizeBytes += index.SizeBytes;
        }
            
        using var dataSection = report.BeginDataSection("Indexing");
        dataSection.WriteData("Indexes", indexes);
        dataSection.WriteData("Index Storage (bytes)", indexesSizeBytes);
        // RatePerDay is read as milliseconds, so a value of 90,000 shows as 00:01:30.
        dataSection.WriteData("Indexing Time (Last Day)", TimeSpan.FromMilliseconds(EngineMetrics.IndexingTimeMilliseconds.RatePerDay));
    }
}
