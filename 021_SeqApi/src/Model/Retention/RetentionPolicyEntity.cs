/*
 * Describes a retention policy as an Entity: a retention TimeSpan, a signal id, a nullable data
 * source and a removed-signal expression.
 */
using System;
using Seq.Api.Model.Shared;
using Seq.Api.Model.Signals;

namespace Seq.Api.Model.Retention {
    public class RetentionPolicyEntity : Entity {
        public TimeSpan RetentionTime { get; set; }

        public string SignalId { get; set; }

        public DataSource? DataSource { get; set; }

        public SignalExpressionPart RemovedSignalExpression { get; set; }
    }
}
