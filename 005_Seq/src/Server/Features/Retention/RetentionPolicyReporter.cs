/*
 * Writes a "Retention Policies" section into a diagnostic report, with one entry per stored
 * retention policy giving its id and retention time.
 */
using System;
using Seq.Data.Retention;
using Seq.Diagnostics.Reports;
using Seq.Metastore;

namespace Seq.Server.Features.Retention;

class RetentionPolicyReporter(DocumentSession session) : IDiagnosticReporter
{
    readonly DocumentSession _session = session ?? throw new ArgumentNullException(nameof(session));

    public void Report(DiagnosticReport report)
    {
        // The using declaration disposes the section when Report returns, after every policy has
        // been written.
        using var _ = report.BeginDataSection("Retention Policies");
        foreach (var policy in _session.LoadAll<RetentionPolicy>())
        {
            _.WriteData(policy.Id, policy.RetentionTime, null);
        }
    }

    public int Order => 15;
}
