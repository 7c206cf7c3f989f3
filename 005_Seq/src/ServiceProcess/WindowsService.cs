using System;
using System.ServiceProcess;

namespace Seq.ServiceProcess;

/// <summary>
/// The server run as a Windows service: the service manager starts and stops it.
/// </summary>
sealed class WindowsService : ServiceBase
{
    readonly ServerService _server;

    public WindowsService(string serviceName, ServerService server)
    {
        ServiceName = serviceName;
        _server = server ?? throw new ArgumentNullException(nameof(server));
    }

    protected override void OnStart(string[] args) => _server.Start();

    protected override void OnStop() => _server.Stop();
}
