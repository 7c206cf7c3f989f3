/*
 * A scheduled server task whose every run asks the injected data store to clean its query cache,
 * and does nothing else.
 */
using System;
using System.Threading;
using Flare.Queries;
using Seq.Server.Tasks;

namespace Seq.Server.Features.CacheManagement;

[ServerTask("Query Cache Cleanup", 60000, false)]
class QueryCacheCleanupTask : IServerTask
{
    readonly DataStore _dataStore;

    public QueryCacheCleanupTask(DataStore dataStore)
    {
        _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
    }

    public void Execute(CancellationToken cancel)
    {
        _dataStore.CleanCache();
    }
}
