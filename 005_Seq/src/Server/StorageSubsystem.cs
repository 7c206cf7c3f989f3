/*
 * Builds the server's storage once at startup. Initialize creates a ClusterNode, which supplies
 * the event store, then builds a metadata document store on SQL Server, PostgreSQL or a native
 * file. It wraps that store for replication when the node is a leader or follower, runs migrations
 * through the outermost store, and wraps standalone non-native stores in a cache. Server status
 * reads unavailable during this work and available on success. On failure, partly built objects
 * are disposed and the exception is rethrown.
 */
using System;
using System.IO;
using System.Threading;
using Autofac;
using Draritro;
using Draritro.Caching;
using Draritro.Migration;
using Draritro.Storage.Native;
using Serilog;
using Seq.Api;
using Seq.Cli.Features;
using Seq.Cluster;
using Seq.Config;
using Seq.Data.Settings;
using Seq.Engine.Broadcast;
using Seq.Engine.Certificates;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.Engine.SystemEvents;
using Seq.Engine.Workers;
using Seq.Migration;
using Seq.Migration.Documents.Esent;
using Seq.Server.Features.Encryption;
using Seq.Util;

namespace Seq.Server;

sealed class StorageSubsystem : IDisposable
{
    readonly ClusterNode _clusterNode;

    /// <summary>
    /// Initialize() makes only a single attempt due to the <see cref="DataStore"/> startup logic
    /// relying on its ban list and other initialization never running again.
    /// </summary>
    static int _initAttempted;

    StorageSubsystem(DocumentStore documentStore, IEventStore eventStore, ClusterNode clusterNode)
    {
        _clusterNode = clusterNode ?? throw new ArgumentNullException(nameof(clusterNode));
        DocumentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        EventStore = eventStore ?? throw new ArgumentNullException(nameof(eventStore));
    }

    public DocumentStore DocumentStore { get; }
    public IEventStore EventStore { get; }
    public IClusterNode ClusterNode => _clusterNode;

    /// <summary>
    /// EventStore is not disposed here directly; it is released through the cluster node, which is
    /// disposed before the document store.
    /// </summary>
    public void Dispose()
    {
        // ClusterNode will shut down EventStore, which it owns...
        _clusterNode.Dispose();
        DocumentStore.Dispose();
    }

    public static StorageSubsystem Initialize(
        IComponentContext ctx,
        SeqConfig config,
        StorageLayout layout,
        PerformanceCounters sharedCounters)
    {
        // One storage subsystem at most can be built; if we're here twice, give up.
        if (Interlocked.CompareExchange(ref _initAttempted, 1, 0) != 0)
            throw new InvalidOperationException("A previous attempt to initialize the storage engine failed; the service must be restarted to continue");

        // This check runs after the one-shot flag is set, so a leftover Extents folder also blocks
        // any retry in the same process.
        if (Directory.Exists(Path.Combine(layout.StorageRootPath, "Extents")))
        {
            Log.Error("An un-migrated `Extents` folder was found under {StorageRootPath}", layout.StorageRootPath);
            throw new InvalidOperationException("The Seq installation at `" + layout.StorageRootPath + "` needs to be upgraded to Seq 2022.1 so that legacy data can be migrated, before it can be loaded by this version.");
        }

        var status = ctx.Resolve<ServerStatus>();
        ClusterNode? clusterNode = null;
        DocumentStore? documentStore = null;

        try
        {
            // Marked unavailable before any storage is opened. It stays so until SetAvailable
            // succeeds; on failure, the catch block replaces this message with the failure text.
            status.SetUnavailable("Migrating data from an earlier Seq version, please wait...");

            EsentStorageEngine.InitEsent();
                
            var workerPool = ctx.Resolve<WorkerPool>();
            var broadcastChannel = ctx.Resolve<BroadcastChannel>();
            var portableEncryption = ctx.Resolve<IPortableEncryption>();
            var certificateStore = ctx.Resolve<IFilesystemCertificateStore>();

            // The cluster node is created before the migrations because they are resolved with its
            // EventStore as a constructor argument.
            clusterNode = new ClusterNode(
                config,
                layout.NodeStateFilePath,
                layout.StreamPath,
                workerPool,
                broadcastChannel,
                portableEncryption,
                certificateStore,
                sharedCounters);

            // The TypedParameter hands clusterNode.EventStore to any migration whose constructor
            // takes an IEventStore; the Lazy wrappers defer building each migration until it is
            // used.
            var migrations = new MigrationList(
                ctx.Resolve<System.Collections.Generic.IEnumerable<Lazy<IMigration, MigrationMetadata>>>(
                    new TypedParameter(typeof(IEventStore), clusterNode.EventStore)));
                
            documentStore = ConstructInnerMetastore(layout.DocumentsPath, config);
                
            // We're a leader, follower or standalone depending on the configuration at this point!
            if (clusterNode.Role != ClusterNodeRole.Standalone)
            {
                // The second argument is true only for a follower. The replicated wrapper keeps
                // the inner store and the migration list.
                var replicatedDocumentStore = new ReplicatedDocumentStore(
                    documentStore,
                    clusterNode.Role == ClusterNodeRole.Follower,
                    migrations);

                // The clusterNode's internal state will be updated by changes to documents in the replicated store.
                clusterNode.AddNodeStateListener(replicatedDocumentStore);
                    
                // Reassigning here makes the Migrate call and everything after it use the
                // replicated wrapper instead of the inner store.
                documentStore = replicatedDocumentStore;
            }
                
            status.SetUnavailable("Migrating metadata from an earlier Seq version...");

            // This will run migrations on either the inner or outer store (outer, if replicated) ensuring replication.
            documentStore.Migrate(migrations);

            // Only standalone nodes get a cache, and only over SQL Server or PostgreSQL stores.
            // For example, a standalone native store is returned unwrapped, while a standalone
            // PostgreSQL store becomes CachingDocumentStore(PostgresDocumentStore).
            if (clusterNode.Role == ClusterNodeRole.Standalone)
            {
                // If there is a cluster, the leader or follower of it, will be using a caching layer.
                if (!(documentStore is NativeDocumentStore))
                    documentStore = new CachingDocumentStore(documentStore);
            }

            // Runs after migration and wrapping, so it reads the configuration through the final
            // store.
            CheckLegacyEventSchemaCompatibility(documentStore);

            Log.Information("Storage subsystem available");
            status.SetAvailable();

            return new StorageSubsystem(documentStore, clusterNode.EventStore, clusterNode);
        }
        catch (Exception ex)
        {
            // documentStore holds the outermost wrapper built so far. Either variable may still be
            // null, depending on where the failure happened.
            status.SetUnavailable("Failed to initialize storage: " + ex.Message);
            Disposer.TryDispose(documentStore);
            Disposer.TryDispose(clusterNode);
            throw;
        }
    }

    /// <summary>
    /// SQL Server is tested first, so it wins if both it and PostgreSQL are enabled. Otherwise the
    /// file metastore.flare under documentsPath is used, and legacy documents are migrated into it
    /// when the migrator reports that it can.
    /// </summary>
    public static DocumentStore ConstructInnerMetastore(string documentsPath, SeqConfig config)
    {
        if (config.Metastore.UseMSSql)
        {
            Log.Information("Using SQL Server for metadata storage");
            return new Draritro.Storage.MSSql.MSSqlDocumentStore(
                connectionString: config.Metastore.MSSql.ConnectionString,
                schema: config.Metastore.MSSql.Schema,
                msiResource: config.Metastore.MSSql.MsiResource,
                msiTenantId: config.Metastore.MSSql.MsiTenantId);
        }

        if (config.Metastore.UsePostgres)
        {
            Log.Information("Using PostgreSQL for metadata storage");
            return new Draritro.Storage.Postgres.PostgresDocumentStore(
                connectionString: config.Metastore.Postgres.ConnectionString,
                schema: config.Metastore.Postgres.Schema);
        }

        // Standard, non-clustered case
        var metastore = new NativeDocumentStore(Path.Combine(documentsPath, "metastore.flare"));
        if (LegacyDocumentStoreMigrator.CanMigrateLegacy(documentsPath, metastore))
            LegacyDocumentStoreMigrator.Migrate(documentsPath, metastore);

        return metastore;
    }

    /// <summary>
    /// Compatibility is enabled unless a "configuration-current" document exists and sets the
    /// ignore flag. A missing document therefore enables it. The session is disposed when the
    /// method returns.
    /// </summary>
    static void CheckLegacyEventSchemaCompatibility(DocumentStore documentStore)
    {
        using var session = documentStore.BeginSession();
        if (session.TryLoad<Configuration>("configuration-current", out var config) &&
            config.IgnoreLegacyEventSchemaCompatibility)
            return;

        DataStore.EnableLegacyEventSchemaCompatibility();
    }
}
