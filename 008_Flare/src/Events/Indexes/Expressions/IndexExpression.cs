/*
 * Subclasses write their text into a shared builder, and the sealed ToString wraps that in a
 * 65-character StringBuilder.
 */
using System.Text;

namespace Flare.Events.Indexes.Expressions
{
    public abstract class IndexExpression
    {
        public abstract void ToString(StringBuilder sb);
        public sealed override string ToString()
        {
            var sb = new StringBuilder(65);
            this.ToString(sb);
            return sb.ToString();
        }
    }
}
