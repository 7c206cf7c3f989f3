/*
 * Declares control of the app runner: starting and stopping it, and loading, unloading, reloading
 * or invoking an app instance by its identifier.
 */
using Flare.Events;

namespace Seq.Server.Features.Runner
{
    interface IAppRunner
    {
        void Start();
        void Stop();
        void Load(string appInstanceId);
        void Unload(string appInstanceId);
        void Reload(string appInstanceId, System.Action maintenance = null);
        void Invoke(string appInstanceId, StructuredEvent evt);
    }
}
