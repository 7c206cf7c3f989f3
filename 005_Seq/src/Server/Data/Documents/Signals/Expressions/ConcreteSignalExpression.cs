/*
 * Leaf of a signal expression tree that names a single signal id. The id is trimmed at
 * construction and rejected if null or whitespace, so " signal-1 " is stored as "signal-1".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Seq.Server.Data.Documents.Signals.Expressions
{
    public class ConcreteSignalExpression : SignalExpression
    {
        public ConcreteSignalExpression(string signalId)
        {
            if (string.IsNullOrWhiteSpace(signalId))
                throw new ArgumentException("A signal id must be provided.", nameof(signalId));

            this.SignalId = signalId.Trim();
        }

        public string SignalId { get; }

        public override bool Equals(SignalExpression other)
        {
            var concreteOther = other as ConcreteSignalExpression;
            if (concreteOther != null)
            {
                // Ordinal, case-sensitive comparison; any non-concrete expression is unequal.
                return string.Equals(this.SignalId, concreteOther.SignalId);
            }

            return false;
        }

        public override bool References(string signalId)
        {
            // Compares against the trimmed id, so an untrimmed argument does not match.
            return SignalId == signalId;
        }

        [JsonIgnore]
        public override IEnumerable<string> ReferencedSignalIds
        {
            get { yield return SignalId; }
        }

        public override SignalExpression WithoutReference(string signalId)
        {
            // Returning null tells an enclosing binary node to collapse to its other side.
            if (signalId == SignalId)
                return null;
            return this;
        }

        public override string ToString()
        {
            return $"`{SignalId}`";
        }
    }
}
