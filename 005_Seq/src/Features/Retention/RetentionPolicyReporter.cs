/*
 * Writes a "Retention Policies" section into a diagnostic report, with one line for each stored
 * retention policy giving its id and retention time.
 */
using System;
using Seq.Data.Retention;
using Seq.Diagnostics.Reports;
using Seq.Metastore;

namespace Seq.Features.Retention;

class RetentionPolicyReporter : IDiagnosticReporter
{
    readonly DocumentSession _session;

    public RetentionPolicyReporter(DocumentSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public void Report(DiagnosticReport report)
    {
        // Disposing the section closes it even when loading the policies throws.
        using (var section = report.BeginDataSection("Retention Policies"))
        {
            foreach (var r in _session.LoadAll<RetentionPolicy>())
                section.WriteData(r.Id, r.RetentionTime);
        }
    }

    public int Order => 15;
}
