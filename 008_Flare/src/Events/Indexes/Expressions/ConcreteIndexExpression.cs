using System;
using System.Text;

namespace Flare.Events.Indexes.Expressions
{
    /// <summary>
    /// An index that is known a priori without reflection.
    /// Used when the index is specified directly as a Guid, as with
    /// <see cref="PlatformIndexes"/>.
    /// </summary>
    public sealed class ConcreteIndexExpression : IndexExpression
    {
        public ConcreteIndexExpression(Guid indexId)
        {
            if (indexId == Guid.Empty)
                throw new ArgumentOutOfRangeException(nameof(indexId));

            this.IndexId = indexId;
        }

        public Guid IndexId { get; }

        public override void ToString(StringBuilder sb)
        {
            // Reads the Guid's 16 bytes as two 64-bit words in memory order. The text is 32
            // lowercase hex digits, each word zero-padded, with the second word written first.
            unsafe
            {
                Guid guid = this.IndexId; // Copy instead of `this.IndexId`, where Rider asks to add `fixed`.
                ulong* pGuidAsUInt64 = (ulong*)&guid;
                ulong low = *pGuidAsUInt64;
                ulong high = *(pGuidAsUInt64 + 1);
                sb.AppendFormat("{0:x16}{1:x16}", high, low);
            }
        }
    }
}
