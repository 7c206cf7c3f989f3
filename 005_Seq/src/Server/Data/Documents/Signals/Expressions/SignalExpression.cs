/*
 * Abstract base for signal expression trees. Static factories build concrete leaves and Intersect
 * or Union nodes. Subclasses supply structural equality, reference lookup, the list of referenced
 * ids, and removal of a reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Seq.Server.Data.Documents.Signals.Expressions
{
    public abstract class SignalExpression : IEquatable<SignalExpression>
    {
        public abstract bool Equals(SignalExpression other);

        public static SignalExpression Concrete(string signalId)
        {
            // The explicit check raises ArgumentNullException for null; a blank id still reaches
            // the constructor's ArgumentException.
            if (signalId == null) throw new ArgumentNullException(nameof(signalId));
            return new ConcreteSignalExpression(signalId);
        }

        public static SignalExpression Intersect(SignalExpression lhs, SignalExpression rhs)
        {
            if (lhs == null) throw new ArgumentNullException(nameof(lhs));
            if (rhs == null) throw new ArgumentNullException(nameof(rhs));
            return new BinarySignalExpression(SignalExpressionOperator.Intersect, lhs, rhs);
        }

        public static SignalExpression Union(SignalExpression lhs, SignalExpression rhs)
        {
            if (lhs == null) throw new ArgumentNullException(nameof(lhs));
            if (rhs == null) throw new ArgumentNullException(nameof(rhs));
            return new BinarySignalExpression(SignalExpressionOperator.Union, lhs, rhs);
        }

        /// <summary>
        /// Folds left over the ids: [a, b, c] becomes Intersect(Intersect(`a`, `b`), `c`). A single
        /// id gives a lone concrete leaf. An empty sequence throws InvalidOperationException from
        /// First, and the sequence is enumerated twice.
        /// </summary>
        public static SignalExpression FromIntersectedIds([NotNull] IEnumerable<string> ids)
        {
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            SignalExpression start = new ConcreteSignalExpression(ids.First());
            return ids.Skip(1).Aggregate(start,
                (lhs, rhs) => Intersect(lhs, Concrete(rhs)));
        }

        bool IEquatable<SignalExpression>.Equals(SignalExpression other) => Equals(other);

        public abstract bool References(string signalId);

        [JsonIgnore]
        public abstract IEnumerable<string> ReferencedSignalIds { get; }

        /// <summary>
        /// Returns null when no part of the expression survives the removal.
        /// </summary>
        [CanBeNull]
        public abstract SignalExpression WithoutReference([NotNull] string signalId);
    }
}
