using System.Collections.Generic;
using System.Threading;
using Flare.Indexes;
using Flare.Time;

namespace Flare.Events
{
    /// <summary>
    /// Access to the figures and files of the storage underneath an event store.
    /// </summary>
    public interface IRawStorage
    {
        EventStoreMetrics GetMetrics();
        IReadOnlyDictionary<string, ulong> GetNativeStorageMetrics();
        string DataFilePath { get; }
        IEnumerable<TickStorageConsumption> QueryStorageConsumption(DateTimeRangeBounds bounds, IEnumerable<IndexDefinition> indexDefinitions, CancellationToken cancel);
        DateTimeRangeBounds QueryStorageRange();
    }
}
