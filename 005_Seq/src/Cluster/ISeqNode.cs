/*
 * Node contract: id, instance name, Task-returning run, offline request, and node info.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Seq.Cluster;

interface ISeqNode
{
    Guid NodeId { get; }
    string InstanceName { get; }

    Task RunAsync();
    void RequestTakeOffline();
    IEnumerable<SeqNodeInfo> GetNodeInfo();
}
