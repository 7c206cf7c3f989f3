using System;
using System.Threading.Tasks;

namespace Seq.Cluster;

/// <summary>
/// How a node runs once its storage is open: on its own, or as a member of a cluster.
/// </summary>
abstract class SeqNodeType : IDisposable
{
    public abstract Task RunAsync();

    public abstract void RequestTakeOffline();

    public virtual void Dispose()
    {
    }
}
