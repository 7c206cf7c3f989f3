/*
 * Sets up the Autofac registrations for a server process from values captured when the module is
 * built: a base URI from the API config, the instance name, the storage layout, a secret key, the
 * config sections, a telemetry client, host configuration and feature flags. The constructor only
 * stores these values. Load, which Autofac calls when the module is registered with a
 * ContainerBuilder, turns them into registrations for controllers, background tasks, storage,
 * security, diagnostics, metrics and OpenTelemetry ingestion. Many components share interfaces
 * such as IDiagnosticReporter, ISystemStatusMessageProvider and IMetricsSource, so each family can
 * be resolved together as a collection. The event and document stores both come from one SeqNode
 * singleton, and components that only make sense in a cluster are added only when cluster config
 * is enabled.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Autofac;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Metrics.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using Seq.Cli.Features;
using Seq.Cluster;
using Seq.Cluster.ApiProxy;
using Seq.Cluster.Diagnostics;
using Seq.Cluster.Integration;
using Seq.Cluster.Membership;
using Seq.Cluster.Notifications;
using Seq.Config;
using Seq.Data;
using Seq.Data.Settings;
using Seq.Diagnostics;
using Seq.Diagnostics.Host;
using Seq.Diagnostics.Metrics;
using Seq.Diagnostics.Reporters;
using Seq.Diagnostics.Reporters.Memory;
using Seq.Diagnostics.Reporters.NativeStorage;
using Seq.Diagnostics.Reporters.Workers;
using Seq.Diagnostics.Reports;
using Seq.Diagnostics.Status;
using Seq.Engine.Broadcast;
using Seq.Engine.Certificates;
using Seq.Engine.Cluster.Metrics;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Interop;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine.Events;
using Seq.Engine.Events.Metrics;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Engine.Workers;
using Seq.Features.Alerting;
using Seq.Features.Apps.Inputs;
using Seq.Features.Apps.Runner;
using Seq.Features.Apps.Runner.OutOfProcess;
using Seq.Features.Apps.Storage;
using Seq.Features.Audit;
using Seq.Features.Backups;
using Seq.Features.Certificates;
using Seq.Features.DeferredResponses;
using Seq.Features.DiskStorage;
using Seq.Features.Encryption;
using Seq.Features.Flags;
using Seq.Features.History;
using Seq.Features.Indexing;
using Seq.Features.Inputs;
using Seq.Features.Installation;
using Seq.Features.Licensing;
using Seq.Features.OpenTelemetry;
using Seq.Features.Retention;
using Seq.Features.Security;
using Seq.Features.Settings;
using Seq.Features.Storage;
using Seq.Features.Telemetry;
using Seq.Features.Updates;
using Seq.Features.Users;
using Seq.Features.Users.OpenIdConnect;
using Seq.Metastore;
using Seq.Metastore.Migration;
using Seq.Migration;
using Seq.Tasks;
using Seq.Util.Autofac;
using Seq.Util.Platform;
using Seq.Web;
using Seq.Web.Api;
using Seq.Web.Authentication;
using Seq.Web.Grpc;
using Seq.Web.Host;
using Seq.Web.Scim;
using Seq.Web.Security;
using Seq.Web.UI;

namespace Seq;

/// <summary>
/// As an Autofac Module, ThisAssembly refers to the assembly that contains this type, so every
/// assembly scan in Load only picks up types from that same assembly.
/// </summary>
class SeqServerModule : Module
{
    /// <summary>
    /// Never null once construction succeeds, because the constructor throws instead of storing a
    /// missing URI.
    /// </summary>
    readonly string _baseUri;
    readonly string _instanceName;
    readonly StorageLayout _storageLayout;
    /// <summary>
    /// Read once from storage config and used only to build the SecretKeyEncryption instance that
    /// every IPortableEncryption consumer shares.
    /// </summary>
    readonly byte[] _secretKey;
    readonly SeqConfig _config;
    readonly TelemetryClient _telemetryClient;
    readonly PlatformHostConfiguration _hostConfiguration;
    readonly IFeatureFlags _featureFlags;

    /// <summary>
    /// The controllers are listed explicitly rather than found by scanning, so a new controller is
    /// only wired up, including the activation hook in Load, once it is added here. The getter
    /// builds a new array on each access.
    /// </summary>
    static Type[] Controllers => new[]
    {
        typeof(AlertStateController),
        typeof(AlertsController),
        typeof(ApiKeysController),
        typeof(AppInstancesController),
        typeof(AppsController),
        typeof(SettingsAuthTestController),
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
        typeof(MetricsController),
        typeof(PermalinksController),
        typeof(RetentionPoliciesController),
        typeof(RolesController),
        typeof(RootController),
        typeof(RunningTasksController),
        typeof(ScimDiscoveryController),
        typeof(ScimUsersController),
        typeof(SettingsController),
        typeof(SignalsController),
        typeof(QueriesController),
        typeof(ThemeController),
        typeof(UpdatesController),
        typeof(UserSearchesController),
        typeof(UsersController),
        typeof(WorkspacesController),
        typeof(OpenIdConnectController),
        typeof(WindowsAuthenticationController),
        typeof(ViewsController)
    };

    public SeqServerModule(string instanceName, StorageLayout storageLayout, SeqConfig config, TelemetryClient telemetryClient, PlatformHostConfiguration hostConfiguration, IFeatureFlags featureFlags)
    {
        // If the API config yields no base URI, the module cannot be constructed at all, so no
        // container is ever built without one.
        _baseUri = config.Api.GetBaseUri() ?? throw new InvalidOperationException("At least one entry is required in `api.listenUris`.");
        _instanceName = instanceName;
        _storageLayout = storageLayout;
        _secretKey = config.Storage.SecretKeyBytes;
        _config = config;
        _telemetryClient = telemetryClient;
        _hostConfiguration = hostConfiguration;
        _featureFlags = featureFlags;
    }

    protected override void Load(ContainerBuilder builder)
    {
        // Autofac consults a registration source for services that have no explicit registration,
        // so this source adds registrations on demand rather than up front.
        builder.RegisterSource(new UowRegistrationSource());

        builder.RegisterInstance(new HostingConfiguration(_baseUri, _instanceName));

        builder.RegisterType<ServerStatus>()
            .SingleInstance();

        // Every type in this assembly that implements a closed IDeletionPolicy<T> is registered as
        // that closed interface, with Autofac's default instance-per-dependency lifetime.
        builder.RegisterAssemblyTypes(ThisAssembly)
            .AsClosedTypesOf(typeof(IDeletionPolicy<>));

        // Controllers use the default lifetime, so OnActivating runs for every new controller
        // instance before it is handed out.
        builder.RegisterTypes(Controllers)
            .OnActivating(args =>
            {
                if (args.Instance is SeqAspNetCoreController seq)
                {
                    // PermissionsCache receives the PrincipalSecurityStore singleton registered
                    // further down, so every controller shares one permissions store.
                    seq.PermissionsCache = args.Context.Resolve<PrincipalSecurityStore>();

                    // The scope is resolved here and captured because the activation context is
                    // only valid while activation runs, and the lazy session below is created
                    // later.
                    var ls = args.Context.Resolve<ILifetimeScope>();

                    // The session is opened only if the controller reads it, and it is resolved
                    // from the captured scope. DocumentSession carries NonRootScopeLifetime below,
                    // so this resolution happens in whatever non-root scope created the
                    // controller.
                    seq.LazyDocumentSession = new Lazy<DocumentSession>(() => new TypesafeDocumentSession(ls.Resolve<DocumentSession>()));
                }
                // Not an else branch: a controller that is both an SeqAspNetCoreController and an
                // IEntityResourceControllerDependencies gets both sets of properties.
                if (args.Instance is IEntityResourceControllerDependencies entityController)
                {
                    entityController.ComponentContext = args.Context.Resolve<ILifetimeScope>();
                    entityController.AuditLog = args.Context.Resolve<IAuditLog>();
                }
            });

        builder.RegisterType<RetentionProcessor>();

        builder.RegisterType<BroadcastChannel>().AsSelf().SingleInstance();

        builder.RegisterType<AlertProcessor>()
            .SingleInstance();

        builder.RegisterType<AlertNotifier>()
            .As<IAlertNotifier>();

        builder.RegisterType<EventStoreIndexer>();

        builder.RegisterType<StorageOptimizer>();

        // One AppRunner instance backs both IAppRunner and IDiagnosticReporter, so the diagnostics
        // report on the same runner that runs the apps.
        builder.RegisterType<AppRunner>()
            .As<IAppRunner>()
            .As<IDiagnosticReporter>()
            .SingleInstance();

        builder.RegisterType<RunningApp>();

        builder.RegisterType<SeqOidcAuthenticationScheme>()
            .SingleInstance();

        builder.RegisterType<OpenIdConnectIdentityMap>()
            .SingleInstance();

        // A lambda registration with the default lifetime, so each resolve builds a new
        // authenticator, while the SystemSettings and UserChangeListener it receives are the
        // shared singletons.
        builder.Register(c => new OpenIdConnectAuthenticator(
                c.Resolve<SystemSettings>(),
                c.Resolve<UserChangeListener>(),
                c.Resolve<IFeatureFlags>()));

        builder.RegisterType<UserChangeListener>()
            .SingleInstance();

        builder.RegisterType<SessionList>()
            .SingleInstance();

        builder.RegisterType<InputApiKeyCache>()
            .SingleInstance();

        builder.RegisterType<DeferredResponseQueue>()
            .SingleInstance();

        builder.RegisterType<TaskRunner>()
            .AsSelf()
            .SingleInstance();

        // Scans this assembly for IServerTask types and takes their metadata from
        // ServerTaskAttribute. The two Except calls take those types out of the scan and register
        // them with metadata computed from config. For example, a MetricsSamplingIntervalSeconds
        // of 60 gives a MillisecondsInterval of 60000. For the OTLP exporter, a null OTLP interval
        // falls back to the general one, so with null and 30 it gets 30000. Only the OTLP exporter
        // runs on followers and is a single instance.
        builder.RegisterAssemblyTypes(ThisAssembly)
            .As<IServerTask>()
            .WithMetadataFrom<ServerTaskAttribute>()
            .Except<AggregatedMetricsLoggerTask>(mrt => mrt
                .As<IServerTask>()
                .WithMetadata("Name", "Metrics Log Exporter")
                .WithMetadata("MillisecondsInterval", _config.Diagnostics.MetricsSamplingIntervalSeconds * 1000)
                .WithMetadata("IsLongRunning", false)
                .WithMetadata("RunsOnFollowers", false))
            .Except<MetricsOtlpExportTask>(mrt => mrt
                .As<IServerTask>()
                .WithMetadata("Name", "Metrics OTLP Exporter")
                .WithMetadata("MillisecondsInterval", (_config.Diagnostics.Otlp.MetricsSamplingIntervalSeconds ?? _config.Diagnostics.MetricsSamplingIntervalSeconds) * 1000)
                .WithMetadata("IsLongRunning", false)
                .WithMetadata("RunsOnFollowers", true)
                .SingleInstance());

        // Registered as IStartable, so Autofac creates and starts the single tracker when the
        // container is built instead of waiting for a first resolve.
        builder.RegisterType<UptimeTracker>()
            .AsSelf()
            .SingleInstance()
            .As<IStartable>();

        builder.RegisterType<EnvironmentInformationReporter>()
            .As<IDiagnosticReporter>();

        builder.RegisterType<GCSettingsReporter>()
            .As<IDiagnosticReporter>();

        // The overrides are read once, on first resolve, from the config's override section with
        // the shared IPortableEncryption, so later config changes in memory are not seen.
        builder.Register(c => SettingOverrides.Read(_config.Override, c.Resolve<IPortableEncryption>()))
            .SingleInstance();

        // The same SystemSettings instance serves both as itself and as IGetCurrentConfiguration.
        builder.RegisterType<SystemSettings>()
            .AsSelf()
            .As<IGetCurrentConfiguration>()
            .SingleInstance();

        builder.RegisterType<AppPackageInstaller>()
            .As<IAppPackageInstaller>();

        // A new AppData over the configured app data path is created for each resolve.
        builder.Register(_ => new AppData(_storageLayout.AppDataPath))
            .As<IAppData>();

        builder.Register(c => new AppPackageStore(_storageLayout.PackagesPath, c.Resolve<IPortableEncryption>()));

        // The host executable is created only once, on first resolve, and then shared.
        builder.Register(_ => AppGenericHost.CreateHostExecutable())
            .As<IHostExecutable>()
            .SingleInstance();

        builder.RegisterType<InputChannel>()
            .AsSelf()
            .As<IDiagnosticReporter>()
            .SingleInstance();

        // One tracker instance serves four services, so license state reported in diagnostics,
        // subscription status and status messages always comes from the same object.
        builder.RegisterType<LicenseStatusTracker>()
            .AsSelf()
            .SingleInstance()
            .As<IDiagnosticReporter>()
            .As<ISubscriptionStatus>()
            .As<ISystemStatusMessageProvider>();

        builder.RegisterType<UpdateChecker>();
        builder.RegisterType<PackageUpdateChecker>();

        builder.RegisterType<StorageSpaceStatusMessageProvider>()
            .As<ISystemStatusMessageProvider>();

        // This reporter and StorageSpaceMonitorTaskState both receive the singleton
        // FreeStorageSpaceTracker and the same StreamPath, so they see the same tracked free-space
        // values.
        builder.Register(c => new StorageSpaceDiagnosticReporter(
                _storageLayout.StreamPath,
                c.Resolve<IPlatformDiskQuery>(),
                c.Resolve<FreeStorageSpaceTracker>()))
            .As<IDiagnosticReporter>();

        builder.RegisterType<FreeStorageSpaceTracker>()
            .SingleInstance();

        builder.Register(c => new StorageSpaceMonitorTaskState(
                _config.Storage,
                c.Resolve<SystemSettings>(),
                _storageLayout.StreamPath,
                c.Resolve<IPlatformDiskQuery>(),
                c.Resolve<FreeStorageSpaceTracker>()))
            .SingleInstance();

        // Unlike the other storage components, which use StreamPath, this tracker is given
        // StreamRootPath.
        builder.Register(_ => new QuarantinedFileTracker(_storageLayout.StreamRootPath))
            .AsSelf()
            .As<ISystemStatusMessageProvider>()
            .SingleInstance();

        // SeqNode reports the background migration of an older store's extents here.
        builder.RegisterType<StreamMigrationStatus>()
            .SingleInstance();

        builder.RegisterType<StreamMigrationStatusMessageProvider>()
            .As<ISystemStatusMessageProvider>();

        builder.RegisterType<UnsupportedEnvironmentDetector>()
            .AsSelf()
            .As<ISystemStatusMessageProvider>()
            .SingleInstance();

        // AutoActivate builds this singleton while the container is being built, so it reads the
        // stored value of ServerMetrics.IngestedData at that moment.
        builder.Register(c => new StorageMaintenanceSchedule(
                c.Resolve<IClock>(),
                ServerMetrics.IngestedData.GetStoredValue()))
            .AsSelf()
            .AutoActivate()
            .SingleInstance();

        builder.Register(_ => new SystemMemory(null))
            .As<IPlatformMemory>()
            .SingleInstance();

        builder.RegisterType<SystemDiskQuery>()
            .As<IPlatformDiskQuery>()
            .SingleInstance();

        // Every IClock consumer, including the DataStore, the OpenTelemetry mappings and the
        // JunkFileDetector, gets this same clock instance.
        builder.RegisterInstance(SystemClock.Instance)
            .As<IClock>()
            .SingleInstance();

        // The IEventStore passed in comes from the SeqNode registration below, so resolving the
        // DataStore also initializes the node. One instance serves both interfaces.
        builder.Register(c => new DataStore(
                c.Resolve<IEventStore>(),
                c.Resolve<IClock>()))
            .As<IDataStore>()
            .As<IEventStoreDiagnostics>()
            .SingleInstance();

        builder.RegisterType<LastNativeStoragePanicReporter>()
            .As<IDiagnosticReporter>();

        builder.RegisterType<SystemStatusMessageReporter>()
            .As<IDiagnosticReporter>();

        // Each migration gets a Type metadata entry holding its own implementation type, along
        // with the values from MigrationAttribute.
        builder.RegisterAssemblyTypes(ThisAssembly)
            .As<IMigration>()
            .WithMetadata("Type", t => t)
            .WithMetadataFrom<MigrationAttribute>();

        // As a single instance, Initialize runs once, on the first resolve of SeqNode or ISeqNode,
        // and it receives the component context, so it can resolve other registrations while it is
        // being built.
        builder.Register(c => SeqNode.Initialize(c, _config, _storageLayout, _instanceName))
            .AsSelf()
            .As<ISeqNode>()
            .SingleInstance();

        // ExternallyOwned stops Autofac from disposing the store when a scope ends. Each resolve
        // returns the node's property, so all consumers share the node's store.
        builder.Register(c => c.Resolve<SeqNode>().EventStore)
            .ExternallyOwned();

        builder.Register(c => c.Resolve<SeqNode>().DocumentStore).As<DocumentStore>()
            .ExternallyOwned();

        builder.RegisterType<ClusterNodeMetricsCounters>()
            .SingleInstance();

        builder.RegisterType<ClusterDiagnosticReporter>()
            .As<IDiagnosticReporter>();

        // AsImplementedInterfaces exposes the single membership instance under every interface it
        // implements, as well as under its own type.
        builder.RegisterType<ClusterMembership>()
            .AsSelf()
            .AsImplementedInterfaces()
            .SingleInstance();

        // Registered only when clustering is enabled, so resolving ClusterApiProxy on a
        // non-cluster node fails unless the dependency is optional.
        if (_config.Cluster.IsEnabled)
            builder.RegisterType<ClusterApiProxy>()
                .SingleInstance();

        // Assigning the lifetime on RegistrationData replaces the default lifetime of this
        // registration. Each session comes from BeginSession on the shared DocumentStore taken
        // from SeqNode.
        builder.Register(c => c.Resolve<DocumentStore>().BeginSession())
            .As<DocumentSession>()
            .RegistrationData.Lifetime =
            new NonRootScopeLifetime();

        builder.RegisterType<WorkerPool>()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<WorkerPoolDiagnosticReporter>()
            .As<IDiagnosticReporter>();

        builder.RegisterType<LocalUserAuthenticator>()
            .As<ILocalUserAuthenticator>();

        builder.RegisterType<UserAllocator>();

        builder.RegisterType<UserSearchHistory>()
            .SingleInstance();

        // A single encryption instance built from the configured secret key. Setting overrides,
        // the app package store and the backup writer all resolve it.
        builder.RegisterInstance(new SecretKeyEncryption(_secretKey))
            .As<IPortableEncryption>()
            .SingleInstance();

        builder.RegisterType<AspNetCoreDataProtection>();

        builder.RegisterType<ScheduledBackup>().SingleInstance();

        // Each resolve builds a new BackupWriter and BackupFileSet over the backups path, with the
        // current SystemSettings singleton and the instance name.
        builder.Register(c => new BackupWriter(
                new BackupFileSet(_storageLayout.BackupsPath, c.Resolve<SystemSettings>(), _instanceName),
                c.Resolve<IPortableEncryption>(),
                c.Resolve<DocumentStore>()));

        // The config root and each of its sections are registered by their own types, so
        // components can take just the section they need. The lambdas return the same objects each
        // time.
        builder.Register(_ => _config)
            .AsSelf();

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
        builder.Register(_ => _config.Entra);

        builder.Register(_ => new EntraIdTrustedAuthorities(_config.Entra))
            .SingleInstance();

        // Hands out the feature flags instance passed to the constructor;
        // OpenIdConnectAuthenticator resolves it from here.
        builder.Register(_ => _featureFlags)
            .As<IFeatureFlags>();

        builder.Register(_ => new FilesystemCertificateStore(_config.Certificates, _storageLayout.DefaultCertificatesPath))
            .As<IFilesystemCertificateStore>();

        builder.RegisterType<DiagnosticReportCollector>();

        builder.RegisterType<IngestionLogReporter>()
            .As<IDiagnosticReporter>();

        builder.RegisterType<ServerLogReporter>()
            .As<IDiagnosticReporter>();

        builder.RegisterType<ServerMetricsReporter>()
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

        // The externally created telemetry client is registered as-is, so the singleton
        // TelemetryController receives that same object.
        builder.RegisterInstance(_telemetryClient);
        builder.RegisterType<TelemetryController>()
            .SingleInstance();

        builder.RegisterType<PrincipalSecurityStore>()
            .SingleInstance();

        builder.RegisterInstance(_hostConfiguration);

        builder.RegisterType<ClusterNodeActiveComponents>()
            .SingleInstance();

        builder.RegisterType<HttpRemoteSubscriptionRefresh>()
            .As<IRemoteSubscriptionRefresh>();

        builder.RegisterType<AutomaticSubscriptionRefresher>()
            .SingleInstance();

        // Each of the three types gets its own singleton, shared between its concrete type and
        // ISystemStatusMessageProvider, so code that updates the status and code that reports it
        // hold one object.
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

        builder.RegisterType<ClusterReplicaCountCheck>()
            .As<ISystemStatusMessageProvider>();

        builder.RegisterType<AuthenticationStatusMessageProvider>()
            .As<ISystemStatusMessageProvider>();

        // The tracker is created during Load itself, so all resolves share that one instance.
        builder.RegisterInstance(new AuditStatusTracker())
            .AsSelf()
            .As<ISystemStatusMessageProvider>();

        builder.RegisterType<SystemNotificationState>()
            .SingleInstance();

        builder.RegisterType<AuditLog>()
            .As<IAuditLog>()
            .SingleInstance();

        // The open generic handler is closed per request type on demand. The mappings and parsers
        // below are registered for the same three request types: logs, traces and metrics.
        builder.RegisterGeneric(typeof(OpenTelemetryGrpcHandler<>));

        builder.Register(c => new OpenTelemetryLogRecordMapping(c.Resolve<IClock>()))
            .As<IOpenTelemetryServiceRequestMapping<ExportLogsServiceRequest>>();

        builder.Register(c => new OpenTelemetryTraceMapping(c.Resolve<IClock>()))
            .As<IOpenTelemetryServiceRequestMapping<ExportTraceServiceRequest>>();

        builder.Register(c => new OpenTelemetryMetricMapping(c.Resolve<IClock>()))
            .As<IOpenTelemetryServiceRequestMapping<ExportMetricsServiceRequest>>();

        // The static protobuf parsers are registered as instances under MessageParser<T>, so the
        // parser can be injected per request type.
        builder.RegisterInstance(ExportMetricsServiceRequest.Parser)
            .As<Google.Protobuf.MessageParser<ExportMetricsServiceRequest>>();

        builder.RegisterInstance(ExportLogsServiceRequest.Parser)
            .As<Google.Protobuf.MessageParser<ExportLogsServiceRequest>>();

        builder.RegisterInstance(ExportTraceServiceRequest.Parser)
            .As<Google.Protobuf.MessageParser<ExportTraceServiceRequest>>();

        builder.RegisterType<AggregatedMetricsReporter>()
            .As<IDiagnosticReporter>();

        // Each entry in DotnetMeters.All is a namespace paired with metric names, and each becomes
        // its own singleton IMetricsSource.
        foreach (var (ns, metricNames) in DotnetMeters.All)
        {
            builder.RegisterInstance(new SystemDiagnosticsMetricsSource(ns, metricNames))
                .As<IMetricsSource>()
                .SingleInstance();
        }

        // AsImplementedInterfaces exposes the shared static consumer under whatever interfaces it
        // implements.
        builder.RegisterInstance(ClusterProxyMetrics.YarpMetricsConsumer)
            .AsImplementedInterfaces();

        builder.RegisterType<NativeStorageMetricsSource>()
            .AsSelf()
            .As<IMetricsSource>()
            .SingleInstance();

        // One InternalMetricsSource per metrics-holding type, each built from the Type object.
        builder.RegisterInstance(new InternalMetricsSource(typeof(ServerMetrics))).As<IMetricsSource>().SingleInstance();
        builder.RegisterInstance(new InternalMetricsSource(typeof(TaskMetrics))).As<IMetricsSource>().SingleInstance();
        builder.RegisterInstance(new InternalMetricsSource(typeof(EngineMetrics))).As<IMetricsSource>().SingleInstance();
        builder.RegisterType<HostMetricsSource>().As<IMetricsSource>().SingleInstance();

        // Cluster metrics sources join the IMetricsSource collection only on cluster-enabled
        // nodes. NativeClusterNodeMetrics keeps the default lifetime, unlike the singleton
        // sources.
        if (_config.Cluster.IsEnabled)
        {
            builder.RegisterInstance(new InternalMetricsSource(typeof(ClusterNodeMetrics))).As<IMetricsSource>().SingleInstance();
            builder.RegisterInstance(new InternalMetricsSource(typeof(ClusterProxyMetrics))).As<IMetricsSource>().SingleInstance();
            builder.RegisterType<NativeClusterNodeMetrics>()
                .AsSelf()
                .As<IMetricsSource>();
        }

        builder.RegisterType<ResourceMetricsSnapshotBuilder>()
            .SingleInstance();

        builder.RegisterType<MetricsLoggerSnapshotBuilder>()
            .SingleInstance();

        // A singleton built over StreamPath with the shared clock, serving both as itself and as a
        // status message provider.
        builder.Register(c => new JunkFileDetector(
                c.Resolve<IClock>(),
                _storageLayout.StreamPath))
            .AsSelf()
            .As<ISystemStatusMessageProvider>()
            .SingleInstance();
    }
}
