/*
 * Holds one non-empty index GUID and writes it as hex text through IndexId.Format, as a leaf of
 * binary index expressions.
 */
using System;
using System.Text;

namespace Flare.Indexes.Expressions {
  public sealed class ConcreteIndexExpression : IndexExpression {
    public Guid IndexId { get; }

    public ConcreteIndexExpression(Guid indexId) {
      if (indexId == Guid.Empty) {
        throw new ArgumentOutOfRangeException(nameof(indexId));
      }

      IndexId = indexId;
    }

    public override void ToString(StringBuilder sb) {
      Indexes.IndexId.Format(sb, IndexId);
    }
  }
}
