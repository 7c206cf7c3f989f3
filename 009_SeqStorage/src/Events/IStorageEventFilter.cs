/*
 * Contract for deciding whether a raw or structured storage event matches a filter.
 */
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Structured;

namespace Seq.Storage.Events
{
    public interface IStorageEventFilter
    {
        bool IsMatch(StorageEvent candidate);
        bool IsMatch(StructuredEvent candidate);
    }
}
