using System;
using System.Collections.Generic;

namespace Seq.Cluster;

interface ISeqNode
{
    Guid NodeId { get; }
    string InstanceName { get; }

    void RequestTakeOffline();
    IEnumerable<SeqNodeInfo> GetNodeInfo();
}
