/*
 * Snapshot of a retention policy's id, removed-signal expression and retention time, plus a
 * settable next application time. IsStale compares the snapshot with the current stored policy.
 */
using System;
using Seq.Server.Data.Documents.Signals.Expressions;

namespace Seq.Server.Features.Retention
{
    class RetentionPolicyState
    {
        public RetentionPolicyState(
            string id, 
            SignalExpression? removedSignalExpression,
            TimeSpan retentionTime)
        {
            Id = id;
            RemovedSignalExpression = removedSignalExpression;
            RetentionTime = retentionTime;
        }

        public string Id { get; }
        public SignalExpression? RemovedSignalExpression { get; }
        public TimeSpan RetentionTime { get; }
        /// <summary>
        /// The only member that can change after construction.
        /// </summary>
        public DateTime? NextApplicationFromUtc { get; set; }

        /// <summary>
        /// Throws when the policy is null or has another id; otherwise reports stale when the
        /// retention time or the expression differs, e.g. 30 days against 7 days is stale whatever
        /// the expressions.
        /// </summary>
        public bool IsStale(Data.Documents.Retention.RetentionPolicy? currentPolicy)
        {
            if (currentPolicy == null)
            {
                throw new ArgumentNullException(nameof(currentPolicy));
            }

            if (currentPolicy.Id != Id)
            {
                throw new ArgumentException("The policies don't match");
            }

            if (RetentionTime != currentPolicy.RetentionTime)
                return true;

            // Two null expressions count as equal; a null snapshot against a set expression is
            // stale.
            if (RemovedSignalExpression is null)
                return currentPolicy.RemovedSignalExpression is not null;

            // Equality is whatever SignalExpression.Equals defines, called with a possibly null
            // argument.
            return !RemovedSignalExpression.Equals(currentPolicy.RemovedSignalExpression);
        }
    }
}
