/*
 * Base type that lets nested index expressions render into one shared StringBuilder.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace Seq.Engine.Indexes.Expressions;

public abstract class IndexExpression
{
	public abstract void ToString(StringBuilder sb);

	public sealed override string ToString()
	{
		// The initial capacity fits two 32-digit ids and one operator symbol.
		var sb = new StringBuilder(2 * 32 + 1);
		ToString(sb);
		return sb.ToString();
	}
}
