/*
 * Scheduled server task that, once a minute as set by its attribute, asks the shared
 * StorageTracker to compare free disk space with the configured minimum. It keeps no state of its
 * own; the tracker holds the exhausted flag between runs.
 */
using Seq.Server.Data;
using Seq.Server.Features.Settings;
using Seq.Server.Tasks;
using System;
using System.Threading;

namespace Seq.Server.Features.Monitoring
{
    [ServerTask("Storage Monitor", everyMilliseconds: 1000*60)] // 1 minute
    public class StorageMonitorTask : IServerTask
    {
        readonly StorageTracker _storageTracker;

        public StorageMonitorTask(StorageTracker storageTracker)
        {
            if (storageTracker == null) throw new ArgumentNullException(nameof(storageTracker));
            _storageTracker = storageTracker;
        }
        
        public void Execute(CancellationToken cancel)
        {
            _storageTracker.Update();
        }
    }
}
