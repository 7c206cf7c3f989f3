/*
 * Role-change callbacks; every method defaults to doing nothing.
 */
namespace Seq.Cluster;

using JetBrains.Annotations;

[PublicAPI]
interface INodeStateListener
{
    void OnPromoted() { }
    void OnDrainWriters() { }
    void OnDrainReaders() { }
    void OnDemoted() { }
}
