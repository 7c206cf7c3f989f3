/*
 * Retention policy document: a retention time plus an optional signal expression. The expression
 * is read back through SignalExpressionJsonConverter into its concrete or binary subtype.
 */
using System;
using Newtonsoft.Json;
using Seq.Server.Data.Documents.Signals.Expressions;

namespace Seq.Server.Data.Documents.Retention
{
    public class RetentionPolicy : Document
    {
        public TimeSpan RetentionTime { get; set; }

        [JsonConverter(typeof(SignalExpressionJsonConverter))]
        public SignalExpression RemovedSignalExpression { get; set; }
    }
}
