/*
 * App container that is called by reference across application domains, because it derives from
 * MarshalByRefObject. It receives the hosted app and the app instance as serialized strings and
 * deserializes them to build an AppHost. Initialize must come before Send; ShutDown disposes the
 * host only if one was created.
 */
using Draritro.Documents;
using Seq.Server.Data.Documents.Apps;
using Seq.Storage.Events;
using System;
using System.Security.Permissions;

namespace Seq.Server.Features.Runner
{
    public class SandboxedAppContainer : MarshalByRefObject, IAppContainer
    {
        AppHost _appHost;

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Initialize(IInternalEventPublisher publisher, string hostedApp, string appInstance, AppHostSettings settings)
        {
            _appHost = new AppHost(publisher,
                hostedApp.Deserialize<HostedApp>(),
                appInstance.Deserialize<AppInstance>(),
                settings);
        }

        public void Send(StorageEvent storageEvent)
        {
            if (_appHost == null)
                throw new InvalidOperationException("The app container has not been initialized");

            _appHost.Send(storageEvent);
        }

        public void ShutDown()
        {
            _appHost?.Dispose();
        }
    }
}
