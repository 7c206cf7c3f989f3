using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Seq.Cli.Features;
using Seq.Cluster.ApiProxy;
using Seq.Cluster.Documents;
using Seq.Cluster.Integration;
using Seq.Cluster.Membership;
using Seq.Config;
using Seq.Engine.Broadcast;
using Seq.Engine.Certificates;
using Seq.Engine.Cluster;
using Seq.Engine.Events;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Features.Settings;
using Seq.Metastore;
using Seq.Metastore.Cluster;
using Seq.Metastore.Migration;
using Seq.Metastore.MSSql;
using Seq.Metastore.Native;
using Seq.Metastore.Postgres;
using Seq.Migration;
using Seq.Migration.Documents.Esent;
using Seq.Util;
using Seq.Web.Authentication;
using Seq.Web.Security;
using Serilog;

namespace Seq.Cluster;

/// <summary>
/// Owns native storage, which owns the event store, and the metadata document store; disposing
/// this disposes both. A clustered node also owns the cluster state store and replicates its
/// documents.
/// </summary>
sealed class SeqNode : ISeqNode, IDisposable
{
    readonly NativeStorage _nativeStorage;
    readonly ClusterStateStore? _clusterStateStore;
    readonly Func<SeqNodeType> _createNodeType;
    readonly object _sync = new();
    SeqNodeType? _nodeType;

    /// <summary>
    /// Initialize() makes only a single attempt, as the old storage subsystem did: storage startup
    /// state can't be rebuilt in the same process.
    /// </summary>
    static int _initAttempted;

    SeqNode(string instanceName, NativeStorage nativeStorage, DocumentStore documentStore, ClusterStateStore? clusterStateStore, Func<SeqNodeType> createNodeType)
    {
        InstanceName = instanceName ?? throw new ArgumentNullException(nameof(instanceName));
        _nativeStorage = nativeStorage ?? throw new ArgumentNullException(nameof(nativeStorage));
        DocumentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _clusterStateStore = clusterStateStore;
        _createNodeType = createNodeType ?? throw new ArgumentNullException(nameof(createNodeType));
    }

    public IEventStore EventStore => _nativeStorage.EventStore;
    public DocumentStore DocumentStore { get; }
    public Guid NodeId => _nativeStorage.NodeId;
    public string InstanceName { get; }

    /// <summary>
    /// The node type is built on first use rather than in Initialize, because the services it
    /// starts depend on the stores that this node provides.
    /// </summary>
    SeqNodeType NodeType
    {
        get
        {
            lock (_sync)
            {
                return _nodeType ??= _createNodeType();
            }
        }
    }

    /// <summary>
    /// Runs the node until it is taken offline; a standalone node returns once it is in service.
    /// </summary>
    public Task RunAsync() => NodeType.RunAsync();

    public void RequestTakeOffline() => NodeType.RequestTakeOffline();

    public IEnumerable<SeqNodeInfo> GetNodeInfo() => _nativeStorage
        .GetStorageNodes()
        .Select(node => new SeqNodeInfo(node, null));

    public void Dispose()
    {
        Disposer.TryDispose(_nodeType);
        Disposer.TryDispose(_clusterStateStore);
        // Native storage closes the event store, which it owns.
        _nativeStorage.Dispose();
        DocumentStore.Dispose();
    }

    public static SeqNode Initialize(IComponentContext ctx, SeqConfig config, StorageLayout layout, string instanceName)
    {
        // One node at most can be built; if we're here twice, give up.
        if (Interlocked.CompareExchange(ref _initAttempted, 1, 0) != 0)
            throw new InvalidOperationException("A previous attempt to initialize the storage engine failed; the service must be restarted to continue");

        var status = ctx.Resolve<ServerStatus>();
        var clustered = config.Cluster.IsEnabled;

        // Kept outside the try so the catch block can dispose whatever was built before a failure.
        NativeStorage? nativeStorage = null;
        DocumentStore? documentStore = null;
        ClusterStateStore? clusterStateStore = null;

        try
        {
            // Clustered nodes share one document store, so the metastore has to support clustering
            // before any storage is started.
            if (clustered && !config.Metastore.UseMSSql && !config.Metastore.UsePostgres)
                throw new Exception("A clustered Seq node must use a clustered document store (such as SQL Server)");

            // An older store's `Extents` are merged into the stream before it opens; older extents
            // left behind the mark are migrated in the background once the node is built.
            status.SetUnavailable("Migrating data from an earlier Seq version, please wait...");
            var streamMigration = StreamMigrator.Migrate(layout.StorageRootPath, layout.StreamPath, Flare.Time.SystemClock.Instance);

            status.SetUnavailable("Opening storage, please wait...");

            var nodeName = config.Cluster.GetEffectiveNodeName();
            var storageConfiguration = clustered
                ? new StorageNodeConfiguration(StorageNodeType.Clustered, nodeName, config.Cluster.GetEffectiveClusterListenUri(config.Api))
                : new StorageNodeConfiguration(StorageNodeType.Standalone, nodeName);

            // Cluster traffic is authenticated with the storage secret key, which the nodes of a
            // cluster share along with their document store.
            nativeStorage = new NativeStorage(
                layout.StreamPath,
                storageConfiguration,
                config.Storage.SecretKeyBytes,
                ctx.Resolve<BroadcastChannel>(),
                ctx.Resolve<IFilesystemCertificateStore>());

            // Migrations are resolved with the node's event store, so storage must be open first.
            var migrations = new MigrationList(
                ctx.Resolve<IEnumerable<Lazy<IMigration, MigrationMetadata>>>(
                    new TypedParameter(typeof(IEventStore), nativeStorage.EventStore)));

            documentStore = ConstructDocumentStore(layout, config);

            ReplicatedDocumentStore? replicatedDocumentStore = null;
            if (clustered)
            {
                // Every node starts read-only; the one that obtains the leader lease enables writes,
                // which runs the migrations.
                replicatedDocumentStore = new ReplicatedDocumentStore(documentStore, migrations);
                documentStore = replicatedDocumentStore;
                clusterStateStore = ConstructClusterStateStore(config);
            }

            status.SetUnavailable("Migrating metadata from an earlier Seq version...");
            documentStore.Migrate(migrations);

            Log.Information("Storage available");

            if (streamMigration.LowWaterMark is { } lowWaterMark)
            {
                var migrationStatus = ctx.Resolve<StreamMigrationStatus>();
                migrationStatus.BeginningBackgroundMigration(lowWaterMark);
                ctx.Resolve<WorkerPool>().Run("Background storage migration",
                    cancel => StreamMigrator.ContinueBackgroundMigration(layout.StorageRootPath, migrationStatus, cancel),
                    longRunning: true);
            }

            var scope = ctx.Resolve<ILifetimeScope>();
            var storage = nativeStorage;
            var stateStore = clusterStateStore;
            Func<SeqNodeType> createNodeType = clustered
                ? () => new ClusteredNodeType(
                    scope.Resolve<IClock>(),
                    storage,
                    stateStore!,
                    replicatedDocumentStore!,
                    scope.Resolve<ClusterNodeActiveComponents>(),
                    scope.Resolve<ClusterMembership>(),
                    scope.Resolve<ClusterApiProxy>(),
                    scope.Resolve<ServerStatus>(),
                    scope.Resolve<AspNetCoreDataProtection>(),
                    config,
                    scope.Resolve<Lazy<SystemSettings>>(),
                    scope.Resolve<Lazy<SeqOidcAuthenticationScheme>>())
                : () => new StandaloneNodeType(
                    scope.Resolve<ClusterNodeActiveComponents>(),
                    scope.Resolve<ServerStatus>(),
                    scope.Resolve<AspNetCoreDataProtection>(),
                    scope.Resolve<Lazy<SeqOidcAuthenticationScheme>>());

            return new SeqNode(instanceName, nativeStorage, documentStore, clusterStateStore, createNodeType);
        }
        catch (Exception ex)
        {
            // Disposal runs in reverse order of creation. The exception is rethrown and
            // _initAttempted stays set, so no later call can retry.
            status.SetUnavailable("Failed to initialize storage: " + ex.Message);
            Disposer.TryDispose(clusterStateStore);
            Disposer.TryDispose(documentStore);
            Disposer.TryDispose(nativeStorage);
            throw;
        }
    }

    /// <summary>
    /// SQL Server takes precedence over PostgreSQL, and the native file store is used only when
    /// neither is enabled.
    /// </summary>
    public static DocumentStore ConstructDocumentStore(StorageLayout layout, SeqConfig config)
    {
        if (config.Metastore.UseMSSql)
        {
            Log.Information("Using SQL Server for metadata storage");
            return new MSSqlDocumentStore(
                connectionString: config.Metastore.MSSql.ConnectionString!,
                schema: config.Metastore.MSSql.Schema ?? "dbo",
                msiResource: config.Metastore.MSSql.MsiResource,
                msiTenantId: config.Metastore.MSSql.MsiTenantId);
        }

        if (config.Metastore.UsePostgres)
        {
            Log.Information("Using PostgreSQL for metadata storage");
            return new PostgresDocumentStore(
                connectionString: config.Metastore.Postgres.ConnectionString!,
                schema: config.Metastore.Postgres.Schema ?? "seq");
        }

        // A native metastore that is still empty takes the documents of an older store left in
        // the same folder.
        var metastore = new NativeDocumentStore(Path.Combine(layout.DocumentsPath, "metastore.flare"));
        if (LegacyDocumentStoreMigrator.CanMigrateLegacy(layout.DocumentsPath, metastore))
        {
            EsentStorageEngine.InitEsent();
            LegacyDocumentStoreMigrator.Migrate(layout.DocumentsPath, metastore);
        }

        return metastore;
    }

    static ClusterStateStore ConstructClusterStateStore(SeqConfig config)
    {
        if (config.Metastore.UseMSSql)
            return new MSSqlClusterStateStore(
                config.Metastore.MSSql.ConnectionString!,
                config.Metastore.MSSql.Schema ?? "dbo",
                config.Metastore.MSSql.MsiResource!,
                config.Metastore.MSSql.MsiTenantId!);

        return new PostgresClusterStateStore(
            config.Metastore.Postgres.ConnectionString!,
            config.Metastore.Postgres.Schema ?? "seq");
    }
}
