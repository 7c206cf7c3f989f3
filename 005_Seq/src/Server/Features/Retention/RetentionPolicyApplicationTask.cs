/*
 * Server task, started after an initial delay set in its attribute, that applies retention
 * policies and then compacts the event store if compaction is due.
 */
using System;
using System.Threading;
using Serilog;
using Serilog.Events;
using Seq.Server.Tasks;

namespace Seq.Server.Features.Retention
{
    [ServerTask("Retention Policy", initialDelay: 600000)]
    class RetentionPolicyApplicationTask : IServerTask
    {
        readonly RetentionPolicyApplier _retentionPolicyApplier;
        readonly EventStoreCompactor _compactor;

        public RetentionPolicyApplicationTask(RetentionPolicyApplier retentionPolicyApplier, EventStoreCompactor compactor)
        {
            // Null dependencies are rejected at construction.
            _retentionPolicyApplier = retentionPolicyApplier ?? throw new ArgumentNullException(nameof(retentionPolicyApplier));
            _compactor = compactor ?? throw new ArgumentNullException(nameof(compactor));
        }

        public void Execute(CancellationToken cancel)
        {
            // Retention is applied before compaction is checked, and both receive the same
            // cancellation token.
            _retentionPolicyApplier.Apply(cancel);
            _compactor.CompactIfDue(cancel);
        }
    }
}
