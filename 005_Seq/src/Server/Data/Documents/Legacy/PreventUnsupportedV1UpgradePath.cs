/*
 * Migration that halts on a store that still has old-format query or view documents but no signals
 * or dashboards. It logs a fatal message and then throws.
 */
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Documents.Monitoring;
using Serilog;
using System;
using System.Linq;
using Seq.Server.Data.Documents.Signals;

namespace Seq.Server.Data.Documents.Legacy
{
    [Migration(0, "Prevent unsupported v1.x upgrades")]
    public class PreventUnsupportedV1UpgradePath : IMigration
    {
        public void Apply(DraritroSession session)
        {
            bool hasV1Queries = session.Enumerate<object>("query-").Any() || session.Enumerate<object>("view-").Any();
            bool hasNewStuff = session.Enumerate<Signal>().Any() || session.Enumerate<Dashboard>().Any();
            // Both conditions must hold. A store with "query-" documents and one signal passes as
            // already migrated, while the same store with no signal or dashboard throws.
            if (hasV1Queries && !hasNewStuff)
            {
                Log.Fatal(
                    "The document store appears to be an un-migrated v1.x store; this must be upgraded to v3.0.30 before upgrading to v4.x");
                throw new Exception(
                    "This version of Seq does not support upgrading from version 1.x; upgrade to v3.0.30 first, and verify the upgrade has been successful, before trying the upgrade again.");
            }
        }
    }
}
