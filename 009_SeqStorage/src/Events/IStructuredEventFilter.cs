using System;
using Seq.Storage.Structured;

namespace Seq.Storage.Events
{
    public interface IStructuredEventFilter
    {
        bool Includes(StructuredEvent evt);

        /// <summary>
        /// True when the filter matches only the event with this key.
        /// </summary>
        bool IsExactIdMatch(out Guid equivalentExactId);
    }
}
