/*
 * Holds optional storage engine limits on query concurrency, thread count and per-thread working
 * set as nullable unsigned values, with no validation in this class.
 */
using System.ComponentModel;

#nullable enable

namespace Seq.Config;

class SeqStorageFlareConfig
{
    [Description(
        "The maximum number of queries that can concurrently execute within the storage engine.")]
    public uint? ConcurrentQueryLimit { get; set; }

    [Description(
        "The maximum number of storage engine threads to create for executing queries. The default is calculated from available system resources.")]
    public uint? QueryThreadPoolSize { get; set; }

    /// <summary>
    /// Because this is a uint, the largest value it can be configured with is about 4 GiB.
    /// </summary>
    [Description(
        "The maximum working set of a query worker thread. The default is calculated from available system resources.")]
    public uint? QueryThreadMaxWorkingSetBytes { get; set; }
}
