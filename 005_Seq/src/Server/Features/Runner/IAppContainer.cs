/*
 * Declares how events are sent to a running app and how it is stopped.
 */
using Flare.Events;

namespace Seq.Server.Features.Runner
{
    interface IAppContainer
    {
        void Send(StructuredEvent evt);
        void ShutDown();
        void Terminate();
    }
}
