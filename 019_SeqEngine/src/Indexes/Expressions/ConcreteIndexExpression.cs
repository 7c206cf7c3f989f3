/*
 * Leaf index expression that names one index by a non-empty key and prints that key as 32
 * zero-padded lowercase hex digits.
 */
using System.Text;
using Flare;

namespace Seq.Engine.Indexes.Expressions;

public sealed class ConcreteIndexExpression : IndexExpression
{
	public Key IndexId { get; }

	public ConcreteIndexExpression(Key indexId)
	{
		ArgumentOutOfRangeException.ThrowIfEqual(indexId, Key.Empty);
		IndexId = indexId;
	}

	public override void ToString(StringBuilder sb) => sb.AppendFormat($"{IndexId.AsUInt128():x32}");
}
