using System;
using Autofac;
using Microsoft.AspNetCore.Hosting;
using Seq.Cluster;
using Seq.Config;
using Seq.Engine.Workers;
using Serilog;

namespace Seq.ServiceProcess;

/// <summary>
/// The running server: the web host and the container behind it. Start listens on the configured
/// URIs; Stop closes the listeners before background work is stopped, and Dispose releases the
/// container and everything it owns.
/// </summary>
sealed class ServerService : IDisposable
{
    readonly IContainer _container;
    readonly IWebHost _webHost;
    readonly SeqApiConfig _apiConfig;
    readonly WorkerPool? _workerPool;
    readonly ServerStatus? _serverStatus;

    public ServerService(IContainer container, IWebHost webHost, SeqApiConfig apiConfig, WorkerPool? workerPool, ServerStatus? serverStatus)
    {
        _container = container ?? throw new ArgumentNullException(nameof(container));
        _webHost = webHost ?? throw new ArgumentNullException(nameof(webHost));
        _apiConfig = apiConfig ?? throw new ArgumentNullException(nameof(apiConfig));
        _workerPool = workerPool;
        _serverStatus = serverStatus;
    }

    public void Start()
    {
        _webHost.Start();

        foreach (var listenUri in _apiConfig.ListenUris)
            Log.Information("Seq listening on {ListenUri}", listenUri);

        // Requests are answered as unavailable until the node is in service: a standalone node is
        // once this returns, while a clustered node keeps running until it is taken offline.
        _ = _container.Resolve<ISeqNode>().RunAsync();
    }

    public void Stop()
    {
        _serverStatus?.SetUnavailable("The Seq server is shutting down...");

        Log.Information("Stopping the web host");
        _webHost.StopAsync().GetAwaiter().GetResult();

        _workerPool?.Stop();
    }

    public void Dispose()
    {
        _webHost.Dispose();
        _container.Dispose();
    }
}
