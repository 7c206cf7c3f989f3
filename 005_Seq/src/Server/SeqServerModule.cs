/*
 * Wires the server's components into an Autofac container: the constructor captures
 * configuration-derived values, and Load registers services, assembly-scanned task, migration and
 * deletion-policy types, the API controllers, and metrics sources. Lambdas inside Load read those
 * captured fields when a component is resolved, not when it is registered. Lifetimes vary: many
 * services are singletons shared across several interfaces, others are created per resolve, and
 * the event and document stores come from the node and are not disposed by the container. Some
 * registrations depend on cluster configuration and on a feature flag, so the set of resolvable
 * services differs between deployments.
 */
using Autofac;
using Autofac.Core;
using Google.Protobuf;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Metrics.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using Seq.Cli.Features;
using Seq.Cluster;
using Seq.Cluster.ApiProxy;
using Seq.Cluster.Diagnostics;
using Seq.Cluster.Integration;
using Seq.Cluster.Membership;
using Seq.Data;
using Seq.Metastore;
using Seq.Server.Features.Alerting;
using Seq.Server.Features.Apps.Inputs;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Apps.Runner.OutOfProcess;
using Seq.Server.Features.Apps.Storage;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Backups;
using Seq.Server.Features.Certificates;
using Seq.Server.Features.DeferredResponses;
using Seq.Server.Features.DiskStorage;
using Seq.Server.Features.Encryption;
using Seq.Server.Features.Flags;
using Seq.Server.Features.History;
using Seq.Server.Features.Indexing;
using Seq.Server.Features.Inputs;
using Seq.Server.Features.Installation;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.OpenTelemetry;
using Seq.Server.Features.Retention;
using Seq.Server.Features.Security;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Storage;
using Seq.Server.Features.Telemetry;
using Seq.Server.Features.Updates;
using Seq.Server.Features.Users;
using Seq.Server.Features.Users.OpenIdConnect;
using Seq.Server.Tasks;
using Seq.Server.Web;
using Seq.Server.Web.Api;
using Seq.Server.Web.Authentication;
using Seq.Server.Web.Grpc;
using Seq.Server.Web.Host;
using Seq.Server.Web.Security;
using Seq.Server.Web.UI;
using Seq.Util.Autofac;
using Seq.Util.Platform;
using System;
using Seq.Config;
using Seq.Cluster.Notifications;
using Seq.Diagnostics;
using Seq.Diagnostics.Metrics;
using Seq.Diagnostics.Reporters;
using Seq.Diagnostics.Reporters.NativeStorage;
using Seq.Diagnostics.Reporters.Memory;
using Seq.Diagnostics.Reporters.Workers;
using Seq.Diagnostics.Reports;
using Seq.Diagnostics.Host;
using Seq.Engine.Diagnostics.Metrics.Interop;
using Seq.Engine.Cluster.Metrics;
using Seq.Engine.Broadcast;
using Seq.Engine.Certificates;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine.Events;
using Seq.Engine.Events.Metrics;
using Seq.Diagnostics.Status;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Engine.Queries;
using Seq.Util;
using System.Linq;
using Seq.Metastore.Migration;

namespace Seq.Server
{
    /// <summary>
    /// Each field is set once in the constructor and then read by the registration lambdas in Load,
    /// so the values are fixed for the container's lifetime.
    /// </summary>
    class SeqServerModule : Module
    {
        readonly string _baseUri;
        readonly string _instanceName;
        readonly StorageLayout _storageLayout;
        readonly byte[] _secretKey;
        readonly SeqConfig _config;
        readonly TelemetryClient _telemetryClient;
        readonly PlatformHostConfiguration _hostConfiguration;
        readonly IFeatureFlags _featureFlags;

        public SeqServerModule(string instanceName, StorageLayout storageLayout, SeqConfig config, TelemetryClient telemetryClient, PlatformHostConfiguration hostConfiguration, IFeatureFlags featureFlags)
        {
            // Fails construction before any registration if GetBaseUri returns null, so a
            // container is never built without a base URI for HostingConfiguration.
            _baseUri = config.Api.GetBaseUri() ?? throw new InvalidOperationException("At least one entry is required in `api.listenUris`.");
            _instanceName = instanceName;
            _storageLayout = storageLayout;
            // Kept as raw bytes and wrapped once in SecretKeyEncryption in Load; that single
            // instance serves every IPortableEncryption consumer, such as the package store and
            // backups.
            _secretKey = config.Storage.SecretKeyBytes;
            _config = config;
            _telemetryClient = telemetryClient;
            _hostConfiguration = hostConfiguration;
            _featureFlags = featureFlags;
        }

        /// <summary>
        /// Several services (IDiagnosticReporter, ISystemStatusMessageProvider, IMetricsSource,
        /// IServerTask) get many registrations, and consumers resolving them as collections receive
        /// every one. For a service registered more than once, a single resolve returns the last
        /// registration.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterSource(new UowRegistrationSource());

            builder.RegisterInstance(new HostingConfiguration(_baseUri, _instanceName));

            builder.RegisterType<ServerStatus>().SingleInstance();

            // Every type in this assembly that closes IDeletionPolicy<> is exposed as that closed
            // interface, with a new instance per resolve.
            builder
                .RegisterAssemblyTypes(ThisAssembly)
                .AsClosedTypesOf(typeof(IDeletionPolicy<>));

            // OnActivating runs after each controller is constructed, so the properties set here
            // are filled before any action executes.
            builder
                .RegisterTypes(Controllers)
                .OnActivating(args =>
                {
                    if (args.Instance is SeqAspNetCoreController controller)
                    {
                        controller.PermissionsCache = args.Context.Resolve<PrincipalSecurityStore>();

                        // The lifetime scope is captured instead of resolving a session now, so a
                        // DocumentSession is begun only if the controller reads
                        // LazyDocumentSession, and then comes from that controller's scope.
                        var ls = args.Context.Resolve<ILifetimeScope>();
                        controller.LazyDocumentSession =
                            new Lazy<DocumentSession>(() => new TypesafeDocumentSession(ls.Resolve<DocumentSession>()));
                    }

                    // Checked independently of the test above, so a controller implementing both
                    // types receives both sets of properties.
                    if (args.Instance is IEntityResourceControllerDependencies resourceController)
                    {
                        resourceController.ComponentContext = args.Context.Resolve<ILifetimeScope>();
                        resourceController.AuditLog = args.Context.Resolve<IAuditLog>();
                    }
                });

            builder.RegisterType<RetentionProcessor>();

            builder.RegisterType<BroadcastChannel>().SingleInstance();

            builder.RegisterType<AlertProcessor>()
                .SingleInstance();

            builder.RegisterType<AlertNotifier>()
                .As<IAlertNotifier>();

            builder.RegisterType<EventStoreIndexer>();

            builder.RegisterType<StorageOptimizer>();

            // One singleton instance answers both the runner and diagnostic-reporter services.
            builder.RegisterType<AppRunner>()
                .As<IAppRunner>()
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>()
                .SingleInstance();
            
            builder.RegisterType<RunningApp>();

            builder.RegisterType<SeqOidcAuthenticationScheme>().SingleInstance();
            
            builder.RegisterType<OpenIdConnectIdentityMap>().SingleInstance();
            // Built per resolve, yet each instance shares the singleton UserChangeListener
            // registered below.
            builder.Register(c => new OpenIdConnectAuthenticator(c.Resolve<SystemSettings>(), c.Resolve<UserChangeListener>(), c.Resolve<IFeatureFlags>()));

            builder.RegisterType<UserChangeListener>().SingleInstance();

            builder.RegisterType<SessionList>()
                .SingleInstance();
            
            builder.RegisterType<InputApiKeyCache>().SingleInstance();

            builder.RegisterType<DeferredResponseQueue>().SingleInstance();

            builder.RegisterType<TaskRunner>()
                .SingleInstance();

            // Scans this assembly for IServerTask implementations, taking their metadata from
            // ServerTaskAttribute; the two Except clauses remove those types from the scan and
            // register them with metadata computed from configuration instead.
            builder.RegisterAssemblyTypes(ThisAssembly)
                .As<IServerTask>()
                .WithMetadataFrom<ServerTaskAttribute>()
                .Except<AggregatedMetricsLoggerTask>(mrt =>
                    mrt.As<IServerTask>()
                        .WithMetadata("Name", "Metrics Log Exporter")
                        .WithMetadata("MillisecondsInterval", _config.Diagnostics.MetricsSamplingIntervalSeconds * 1000)
                        .WithMetadata("IsLongRunning", false)
                        .WithMetadata("RunsOnFollowers", false))
                .Except<MetricsOtlpExportTask>(mrt =>
                    mrt.As<IServerTask>()
                        .WithMetadata("Name", "Metrics OTLP Exporter")
                        .WithMetadata("MillisecondsInterval", 
                            (_config.Diagnostics.Otlp.MetricsSamplingIntervalSeconds ?? _config.Diagnostics.MetricsSamplingIntervalSeconds) * 1000)
                        .WithMetadata("IsLongRunning", false)
                        .WithMetadata("RunsOnFollowers", true)
                        .SingleInstance());

            // IStartable makes Autofac create and start the tracker when the container is built;
            // resolving UptimeTracker directly yields that same instance.
            builder.RegisterType<UptimeTracker>().SingleInstance().As<IStartable>().AsSelf();

            builder.RegisterType<EnvironmentInformationReporter>()
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>();

            builder.RegisterType<GCSettingsReporter>()
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>();

            // Components asking for IGetCurrentConfiguration and those asking for SystemSettings
            // share one instance.
            builder.RegisterType<SystemSettings>()
                .As<IGetCurrentConfiguration>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<AppPackageInstaller>()
                .As<IAppPackageInstaller>();
            
            // A new AppData is created on every resolve, each pointing at the same storage path.
            builder.Register(_ => new AppData(_storageLayout.AppDataPath))
                .As<IAppData>();
            
            builder.Register(c => new AppPackageStore(_storageLayout.PackagesPath, c.Resolve<IPortableEncryption>()));
            
            // The host executable is created on first resolve and then reused.
            builder.Register(_ => AppGenericHost.CreateHostExecutable())
                .As<IHostExecutable>()
                .SingleInstance();

            builder.RegisterType<InputChannel>()
                .AsSelf()
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>()
                .SingleInstance();

            // One instance serves four services, so license state seen through any of them is the
            // same.
            builder.RegisterType<LicenseStatusTracker>()
                .AsSelf()
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>()
                .As<ISubscriptionStatus>()
                .As<Seq.Diagnostics.Status.ISystemStatusMessageProvider>()
                .SingleInstance();

            builder.RegisterType<UpdateChecker>();
            
            builder.RegisterType<PackageUpdateChecker>();

            builder.RegisterType<StorageSpaceStatusMessageProvider>()
                .As<ISystemStatusMessageProvider>();

            // Shares the singleton FreeStorageSpaceTracker with the monitor task state below; the
            // tracker is registered afterwards, which is fine because dependencies are looked up
            // only at resolve time.
            builder.Register(c => new StorageSpaceDiagnosticReporter(
                    _storageLayout.StreamPath,
                    c.Resolve<IPlatformDiskQuery>(),
                    c.Resolve<FreeStorageSpaceTracker>()))
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>();

            builder.RegisterType<FreeStorageSpaceTracker>()
                .SingleInstance();
            
            builder.Register(c => new StorageSpaceMonitorTaskState(
                    _config.Storage, 
                    c.Resolve<SystemSettings>(), 
                    _storageLayout.StreamPath, 
                    c.Resolve<IPlatformDiskQuery>(), 
                    c.Resolve<FreeStorageSpaceTracker>()))
                .SingleInstance();

            builder.Register(_ => new QuarantinedFileTracker(_storageLayout.StreamRootPath))
                .AsSelf()
                .As<ISystemStatusMessageProvider>()
                .SingleInstance();

            builder.RegisterType<UnsupportedEnvironmentDetector>()
                .AsSelf()
                .As<ISystemStatusMessageProvider>()
                .SingleInstance();

            // AutoActivate creates the schedule when the container is built, so the stored
            // ingested-data value it receives is the one present at startup.
            builder.Register(c => new StorageMaintenanceSchedule(c.Resolve<IClock>(), ServerMetrics.IngestedData.GetStoredValue()))
                .AsSelf()
                .AutoActivate()
                .SingleInstance();

            builder.RegisterType<SystemProcessor>()
                .As<IPlatformProcessor>()
                .SingleInstance();

            builder.Register(_ => new SystemMemory())
                .As<IPlatformMemory>()
                .SingleInstance();

            builder.RegisterType<SystemDiskQuery>()
                .As<IPlatformDiskQuery>()
                .SingleInstance();

            // Every IClock consumer here, including the data store, OTLP mappings and junk-file
            // detector, uses this one system clock.
            builder.RegisterInstance(SystemClock.Instance)
                .As<IClock>()
                .SingleInstance();

            // One DataStore wraps the node's event store and serves both the data-store and
            // diagnostics interfaces.
            builder.Register(c => new DataStore(c.Resolve<IEventStore>(), c.Resolve<IClock>()))
                .As<IDataStore>()
                .As<IEventStoreDiagnostics>()
                .SingleInstance();

            builder.RegisterType<LastNativeStoragePanicReporter>()
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>();
            
            builder.RegisterType<SystemStatusMessageReporter>()
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>();
            
            builder.RegisterType<AppDiagnosticEventPublisher>()
                .As<IAppDiagnosticEventPublisher>()
                .SingleInstance();
            
            // Each migration carries metadata "Type" set to its own implementing type, together
            // with whatever MigrationAttribute supplies.
            builder.RegisterAssemblyTypes(ThisAssembly)
                .As<IMigration>()
                .WithMetadata("Type", t => t)
                .WithMetadataFrom<MigrationAttribute>();

            // The node is initialised with the component context, so it can resolve dependencies
            // during startup; as a singleton this happens on first resolve only.
            builder.Register(c => SeqNode.Initialize(c, _config, _storageLayout, _instanceName))
                .As<ISeqNode>()
                .AsSelf()
                .SingleInstance();

            // ExternallyOwned stops the container from disposing the event store, which belongs to
            // the node; without SingleInstance, each resolve reads the node's property again.
            builder.Register(c => c.Resolve<SeqNode>().EventStore)
                .As<IEventStore>().ExternallyOwned();

            // Same ownership rule as the event store: the document store is read from the node and
            // never disposed by the container.
            builder
                .Register(c => c.Resolve<SeqNode>().DocumentStore)
                .As<DocumentStore>().ExternallyOwned();

            builder.RegisterType<ClusterNodeMetricsCounters>()
                .SingleInstance();

            builder.RegisterType<ClusterDiagnosticReporter>()
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>();

            builder.RegisterType<ClusterMembership>()
                .AsSelf()
                .AsImplementedInterfaces()
                .SingleInstance();

            // ClusterApiProxy is registered only when clustering is enabled, so resolving it on a
            // single node fails.
            if (_config.Cluster.IsEnabled)
                builder.RegisterType<ClusterApiProxy>().SingleInstance();

            // Each activation begins a new session from the shared DocumentStore.
            var documentSession = builder.Register(c => c.Resolve<DocumentStore>().BeginSession())
                .As<DocumentSession>();
            // Replacing the lifetime after registration makes session sharing follow
            // NonRootScopeLifetime instead of the default of a new session per resolve.
            documentSession.RegistrationData.Lifetime = new NonRootScopeLifetime();

            builder.RegisterType<WorkerPool>()
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<WorkerPoolDiagnosticReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<LocalUserAuthenticator>()
                .As<ILocalUserAuthenticator>();
            
            builder.RegisterType<UserAllocator>();

            builder.RegisterType<UserSearchHistory>().SingleInstance();
            
            // Created eagerly while Load runs, from the key bytes captured by the constructor.
            builder.RegisterInstance(new SecretKeyEncryption(_secretKey))
                .As<IPortableEncryption>()
                .SingleInstance();
            
            builder.RegisterType<AspNetCoreDataProtection>();
            
            builder.RegisterType<ScheduledBackup>().SingleInstance();

            // Each resolve builds a fresh BackupWriter and BackupFileSet over the backups path and
            // instance name, with the shared encryption and document store.
            builder.Register(c => new BackupWriter(
                    new BackupFileSet(_storageLayout.BackupsPath, c.Resolve<SystemSettings>(), _instanceName),
                    c.Resolve<IPortableEncryption>(), c.Resolve<DocumentStore>()));
            
            // Configuration sections are exposed as their own types, so a component can depend on
            // one section; each lambda returns the same captured object every time.
            builder.Register(_ => _config);
            builder.Register(_ => _config.Api);
            builder.Register(_ => _config.Diagnostics);
            builder.Register(_ => _config.Diagnostics);
            builder.Register(_ => _config.Storage);
            builder.Register(_ => _config.Storage.Flare);
            builder.Register(_ => _config.FirstRun);
            builder.Register(_ => _config.Services);
            builder.Register(_ => _config.Features);
            builder.Register(_ => _config.Certificates);
            builder.Register(_ => _config.Audit);
            builder.Register(_ => _config.AppHost);
            builder.Register(_ => _config.Metastore);
            builder.Register(_ => _config.Cluster);

            // The flags instance passed to the constructor is the one consulted at registration
            // time below and the one components receive.
            builder.Register(_ => _featureFlags);

            builder.Register(_ => new FilesystemCertificateStore(_config.Certificates, _storageLayout.DefaultCertificatesPath))
                .As<IFilesystemCertificateStore>();

            builder.RegisterType<DiagnosticReportCollector>();

            builder.RegisterType<IngestionLogReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<ServerLogReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<MemoryDiagnosticReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<ConfigurationReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<ProcessorReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<RetentionPolicyReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<UsageStatisticsReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<NqlQuerySectionReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<AuditingStatusDiagnosticReporter>()
                .As<IDiagnosticReporter>();

            builder.RegisterType<IndexingReporter>()
                .As<IDiagnosticReporter>();

            // Registered as the existing object passed in, not a new one.
            builder.RegisterInstance(_telemetryClient);
            
            builder.RegisterType<TelemetryController>()
                .SingleInstance();

            builder.RegisterType<PrincipalSecurityStore>().SingleInstance();

            builder.RegisterInstance(_hostConfiguration);

            builder.RegisterType<ClusterNodeActiveComponents>()
                .SingleInstance();

            builder.RegisterType<HttpRemoteSubscriptionRefresh>()
                .As<IRemoteSubscriptionRefresh>();
            
            builder.RegisterType<AutomaticSubscriptionRefresher>()
                .SingleInstance();

            // Each of the three types gets its own singleton, available both as itself and as a
            // status-message provider.
            builder.RegisterTypes(
                    typeof(RetentionProcessingStatus),
                    typeof(StorageOptimizationStatus),
                    typeof(IndexingStatus))
                .AsSelf()
                .As<ISystemStatusMessageProvider>()
                .SingleInstance();

            builder.RegisterType<ClusterHealth>()
                .AsSelf()
                .As<ISystemStatusMessageProvider>();
            
            builder.RegisterType<AuthenticationStatusMessageProvider>()
                .As<ISystemStatusMessageProvider>();
            
            // Instantiated during Load, so the tracker exists before anything resolves it.
            builder.RegisterInstance(new AuditStatusTracker())
                .AsSelf()
                .As<ISystemStatusMessageProvider>()
                .SingleInstance();

            builder.RegisterType<SystemNotificationState>().SingleInstance();

            builder.RegisterType<AuditLog>().As<IAuditLog>().SingleInstance();

            // The open generic handler is closed per request type; a closed handler resolves only
            // when a mapping, and a parser if it needs one, exists for that type.
            builder.RegisterGeneric(typeof(OpenTelemetryGrpcHandler<>));

            builder.Register(c => new OpenTelemetryLogRecordMapping(c.Resolve<IClock>()))
                .As<IOpenTelemetryServiceRequestMapping<ExportLogsServiceRequest>>();

            builder.Register(c => new OpenTelemetryTraceMapping(c.Resolve<IClock>()))
                .As<IOpenTelemetryServiceRequestMapping<ExportTraceServiceRequest>>();

            // Metrics ingestion over OTLP is registered only with this flag on; logs and traces
            // below are registered unconditionally.
            if (_featureFlags.IsEnabled(FeatureFlag.IngestOtlpMetrics))
            {
                builder.Register(c => new OpenTelemetryMetricMapping(c.Resolve<IClock>()))
                    .As<IOpenTelemetryServiceRequestMapping<ExportMetricsServiceRequest>>();

                builder.RegisterInstance(ExportMetricsServiceRequest.Parser)
                    .As<MessageParser<ExportMetricsServiceRequest>>();
            }

            builder.RegisterInstance(ExportLogsServiceRequest.Parser)
                .As<MessageParser<ExportLogsServiceRequest>>();

            builder.RegisterInstance(ExportTraceServiceRequest.Parser)
                .As<MessageParser<ExportTraceServiceRequest>>();

            builder.RegisterType<AggregatedMetricsReporter>()
                .As<Seq.Diagnostics.Reports.IDiagnosticReporter>();

            // Metrics sources are collected as IMetricsSource; these two cover the ASP.NET Core
            // hosting and Kestrel meters.
            builder.RegisterInstance(new SystemDiagnosticsMetricsSource("Microsoft.AspNetCore.Hosting", true))
                .As<IMetricsSource>()
                .SingleInstance();

            builder.RegisterInstance(new SystemDiagnosticsMetricsSource("Microsoft.AspNetCore.Server.Kestrel", true))
                .As<IMetricsSource>()
                .SingleInstance();

            // Exposed under every interface the consumer object implements.
            builder.RegisterInstance(ClusterProxyMetrics.YarpMetricsConsumer)
                .AsImplementedInterfaces();

            builder.RegisterType<NativeStorageMetricsSource>()
                .AsSelf()
                .As<IMetricsSource>()
                .SingleInstance();

            // Each InternalMetricsSource is bound to one metrics-holder type; the following lines
            // add the task, engine and proxy holders the same way.
            builder.RegisterInstance(new InternalMetricsSource(typeof(ServerMetrics)))
                .As<IMetricsSource>()
                .SingleInstance();

            builder.RegisterInstance(new InternalMetricsSource(typeof(Seq.Server.Tasks.TaskMetrics)))
                .As<IMetricsSource>()
                .SingleInstance();

            builder.RegisterInstance(new InternalMetricsSource(typeof(EngineMetrics)))
                .As<IMetricsSource>()
                .SingleInstance();

            builder.RegisterInstance(new InternalMetricsSource(typeof(ClusterProxyMetrics)))
                .As<IMetricsSource>()
                .SingleInstance();

            builder.RegisterType<HostMetricsSource>()
                .As<IMetricsSource>()
                .SingleInstance();
            
            // Cluster node metrics, internal and native, are collected only when clustering is
            // enabled.
            if (_config.Cluster.IsEnabled)
            {   
                builder.RegisterInstance(new InternalMetricsSource(typeof(ClusterNodeMetrics)))
                    .As<IMetricsSource>()
                    .SingleInstance();
            
                // No SingleInstance here, so each resolve of the source collection creates a new
                // NativeClusterNodeMetrics.
                builder.RegisterType<NativeClusterNodeMetrics>()
                    .AsSelf()
                    .As<IMetricsSource>();
            }

            builder.RegisterType<ResourceMetricsSnapshotBuilder>()
                .SingleInstance();

            builder.RegisterType<MetricsLoggerSnapshotBuilder>()
                .SingleInstance();
            
            // Built with the shared clock and the stream path, and also reports through the
            // status-message providers.
            builder.Register(c => new JunkFileDetector(c.Resolve<IClock>(), _storageLayout.StreamPath))
                .AsSelf()
                .As<ISystemStatusMessageProvider>()
                .SingleInstance();
        }

        /// <summary>
        /// A new array is built on each access. Only types listed here are registered as
        /// controllers by this module and get the property injection in Load.
        /// </summary>
        static System.Type[] Controllers => new[]
            {
                typeof(AlertStateController),
                typeof(AlertsController),
                typeof(ApiKeysController),
                typeof(AppInstancesController),
                typeof(AppsController),
                typeof(BackupsController),
                typeof(ClusterController),
                typeof(DashboardsController),
                typeof(DataController),
                typeof(DeferredRequestsController),
                typeof(DiagnosticsController),
                typeof(EventsController),
                typeof(ExpressionIndexesController),
                typeof(ExpressionsController),
                typeof(FeedsController),
                typeof(IndexesController),
                typeof(IngestionController),
                typeof(IntegrationTestController),
                typeof(LicensesController),
                typeof(PermalinksController),
                typeof(RetentionPoliciesController),
                typeof(RolesController),
                typeof(RootController),
                typeof(RunningTasksController),
                typeof(SettingsController),
                typeof(SignalsController),
                typeof(SqlQueriesController),
                typeof(ThemeController),
                typeof(UpdatesController),
                typeof(UserSearchesController),
                typeof(UsersController),
                typeof(WorkspacesController),
                typeof(OpenIdConnectController),
                typeof(WindowsAuthenticationController)
            };
    }
}
