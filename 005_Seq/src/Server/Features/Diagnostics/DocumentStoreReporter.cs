/*
 * Adds a "Document Store" section to diagnostic reports, holding the value of
 * EsentDocumentSession.ActiveSessions.
 */
using Draritro.Storage.Esent;

namespace Seq.Server.Features.Diagnostics
{
    class DocumentStoreReporter: Flare.Diagnostics.Reporting.IDiagnosticReporter
    {
        public void Report(Flare.Diagnostics.Reporting.DiagnosticReport report)
        {
            using (var section = report.BeginDataSection("Document Store"))
            {
                section.WriteData("Active Sessions", EsentDocumentSession.ActiveSessions);
                
            }
        }

        /// <summary>
        /// Order 55 places this section relative to other reporters.
        /// </summary>
        public int Order => 55;
    }
}
