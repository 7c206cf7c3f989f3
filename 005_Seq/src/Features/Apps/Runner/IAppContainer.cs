/*
 * App host that accepts structured events and reports whether it runs.
 */
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Engine.Structured;

namespace Seq.Features.Apps.Runner;

interface IAppContainer
{
    void Send(StructuredEvent evt);
    bool IsRunning { get; }
}
