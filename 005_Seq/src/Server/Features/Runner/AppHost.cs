/*
 * Loads an app's main reactor type, creates an instance of it, fills its setting-marked properties
 * from the app instance's settings, and then attaches itself as the reactor's host. The reactor
 * type comes from one of three places: the current process, the DLLs in a package directory, or
 * assembly bytes stored with the app. Assembly-resolve handlers are installed so the app's
 * dependencies can be found. Send delivers each stored event through whichever subscriber
 * interface the reactor implements, converting it to LogEventData when only the older interface is
 * present. Dispose releases the reactor and unhooks the package resolver.
 */
using Seq.Apps;
using Seq.Apps.LogEvents;
using Seq.Server.Data.Documents.Apps;
using Seq.Storage.Events;
using Seq.Storage.Structured;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Seq.Server.Features.Events;
using Serilog;
using Serilog.Context;
using Autofac;

namespace Seq.Server.Features.Runner
{
    public class AppHost : IAppHost, IDisposable
    {
        /// <summary>
        /// Both ids are attached to every event the app logs. AppInstanceId is also read back in
        /// SendLogEventData to recognise events this same instance produced.
        /// </summary>
        const string AppIdPropertyName = "AppId", AppInstanceIdPropertyName = "AppInstanceId";

        readonly Reactor _mainReactor;
        readonly HostedApp _hostedApp;
        readonly AppInstance _appInstance;
        readonly AppHostSettings _settings;
        /// <summary>
        /// Kept so that Dispose can unhook the handler added by LoadFromPackage. It stays null for
        /// in-process and byte-loaded apps.
        /// </summary>
        ResolveEventHandler _packageResolver;

        /// <summary>
        /// Shared constructor; the public ones differ only in the logger they pass and in how the
        /// reactor is created. The order matters. The type must load before the reactor can be
        /// created, and settings are written into the reactor's properties before Attach is called.
        /// </summary>
        AppHost(
            ILogger logger,
            Func<Type, Reactor> createReactorInstance,
            HostedApp hostedApp,
            AppInstance appInstance,
            AppHostSettings settings)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            if (createReactorInstance == null) throw new ArgumentNullException("createReactorInstance");
            if (hostedApp == null) throw new ArgumentNullException("hostedApp");
            if (appInstance == null) throw new ArgumentNullException("appInstance");
            if (settings == null) throw new ArgumentNullException("settings");

            _hostedApp = hostedApp;
            _appInstance = appInstance;
            _settings = settings;

            // Ids are added as plain scalar properties (no destructuring), so every log line from
            // this app carries both of them.
            Logger = logger
                .ForContext(AppIdPropertyName, hostedApp.Id, false)
                .ForContext(AppInstanceIdPropertyName, appInstance.Id, false);

            var loadedType = LoadReactor(_hostedApp);
            if (loadedType == null)
                throw new ArgumentException("The main reactor type " + _hostedApp.MainReactorTypeName + " could not be loaded");

            _mainReactor = createReactorInstance(loadedType);

            App = new Apps.App(_appInstance.Id, _appInstance.Title, _appInstance.Settings, _settings.StoragePath);
            Host = new Apps.Host(_settings.ListenUris, _settings.SeqInstanceName);

            // Only public instance properties marked with SeqAppSettingAttribute are filled; all
            // other reactor properties are left untouched.
            var appProperties = from pi in loadedType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                let attr = pi.GetCustomAttribute<SeqAppSettingAttribute>()
                                where attr != null
                                select new { pi, attr };
            foreach (var ap in appProperties)
            {
                string v;
                // A missing key and an empty value are treated the same way. An optional setting
                // keeps its default, while a required one aborts construction with
                // SeqAppException.
                if (!_appInstance.Settings.TryGetValue(ap.pi.Name, out v) || string.IsNullOrEmpty(v))
                {
                    // Required but missing configuration
                    if (!ap.attr.IsOptional)
                        throw new SeqAppException($"The required setting '{ap.pi.Name}' has not been provided to '{_appInstance.Title}'.");
                }
                else
                {
                    // Nullable property types are converted to their underlying type. For example,
                    // the value "30" for an int? property becomes the int 30. Text that
                    // Convert.ChangeType cannot parse throws out of the constructor.
                    var converted = Convert.ChangeType(v, Nullable.GetUnderlyingType(ap.pi.PropertyType) ?? ap.pi.PropertyType);
                    ap.pi.SetValue(_mainReactor, converted);
                }
            }

            _mainReactor.Attach(this);
        }

        /// <summary>
        /// Builds a private logger that writes to the internal event publisher. The reactor is
        /// created through its parameterless constructor via Activator.
        /// </summary>
        public AppHost(
            IInternalEventPublisher publisher,
            HostedApp hostedApp,
            AppInstance appInstance,
            AppHostSettings settings)
            : this(new LoggerConfiguration().WriteTo.InternalPublisher(publisher).CreateLogger(), mrt => (Reactor)Activator.CreateInstance(mrt), hostedApp, appInstance, settings)
        {
        }

        /// <summary>
        /// Uses the global Serilog logger and resolves the reactor from the Autofac scope, so its
        /// constructor dependencies are injected; WatchReactor, for example, receives a document
        /// session this way.
        /// </summary>
        public AppHost(ILifetimeScope lifetimeScope, HostedApp hostedApp, AppInstance appInstance, AppHostSettings settings)
            : this(Log.Logger, mrt => (Reactor)lifetimeScope.Resolve(mrt), hostedApp, appInstance, settings)
        {
        }

        /// <summary>
        /// In-process apps resolve the type name directly. Otherwise the first loaded assembly, in
        /// dictionary enumeration order, that defines the name is used, with Type.GetType as a last
        /// attempt. If nothing matches, null is returned, and the constructor turns that into an
        /// ArgumentException.
        /// </summary>
        Type LoadReactor(HostedApp hostedApp)
        {
            if (hostedApp.IsInProcess)
                return Type.GetType(hostedApp.MainReactorTypeName);

            var loaded = hostedApp.Package != null
                ? LoadFromPackage()
                : LoadFromBytes(hostedApp);

            Type mainReactorType = null;

            // Once a match is found, ?? skips further GetType calls, although the loop still runs
            // to the end.
            foreach (var assembly in loaded.Values)
                mainReactorType = mainReactorType ?? assembly.GetType(hostedApp.MainReactorTypeName);

            mainReactorType = mainReactorType ?? Type.GetType(hostedApp.MainReactorTypeName);
            return mainReactorType;
        }

        Dictionary<string, Assembly> LoadFromPackage()
        {
            var loaded = new Dictionary<string, Assembly>();

            var baseAssemblies = new[]
            {
                typeof (Reactor).Assembly,
                typeof (global::Serilog.Log).Assembly,
                typeof (LogContext).Assembly,
                typeof (SeqLoggerConfigurationExtensions).Assembly
            };

            // A requested dependency is resolved in this order. First comes a DLL with the same
            // simple name in the package directory. Next comes one of the host's own base
            // assemblies, so the app shares the host's Reactor and Serilog types. Otherwise null
            // is returned. Only the simple name is compared, so version and key are ignored.
            _packageResolver = (s, e) =>
            {
                var parsed = new AssemblyName(e.Name);

                var onDisk = Path.Combine(_settings.PackageBinaryPath, parsed.Name + ".dll");
                if (File.Exists(onDisk))
                    return Assembly.LoadFrom(onDisk);

                foreach (var baseAssembly in baseAssemblies)
                {
                    if (baseAssembly.GetName().Name.Equals(parsed.Name))
                        return baseAssembly;
                }

                return null;
            };
            // Hooked before the loads below, so dependencies requested while they run can already
            // be resolved.
            AppDomain.CurrentDomain.AssemblyResolve += _packageResolver;

            var assemblyFiles = Directory.GetFiles(_settings.PackageBinaryPath, "*.dll");

            // Every DLL in the directory is attempted. One that throws, either while loading or
            // because its full name is already in the dictionary, does not prevent the rest from
            // loading.
            foreach (var assemblyFile in assemblyFiles)
            {
                try
                {
                    var loadFrom = Assembly.LoadFrom(assemblyFile);
                    loaded.Add(loadFrom.FullName, loadFrom);
                }
                catch
                {
                }
            }

            return loaded;
        }

        /// <summary>
        /// Loads the app's stored assembly images in queue order. When the runtime asks for an
        /// assembly it cannot find, the handler first loads the next queued image. It then matches
        /// by full name against the loaded and host assemblies, and finally by simple name and
        /// public key token, ignoring version.
        /// </summary>
        static Dictionary<string, Assembly> LoadFromBytes(HostedApp hostedApp)
        {
            var loaded = new Dictionary<string, Assembly>();
            var remaining = new Queue<byte[]>(hostedApp.Assemblies.Select(a => a.Code));
            var hosted = new Dictionary<string, Assembly>
            {
                {typeof (Reactor).Assembly.FullName, typeof (Reactor).Assembly},
                {typeof (global::Serilog.Log).Assembly.FullName, typeof (global::Serilog.Log).Assembly}
            };

            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                // Loading one more image on each request lets an assembly early in the queue find
                // a dependency that sits later in it.
                if (remaining.Count > 0)
                {
                    var next = Assembly.Load(remaining.Dequeue());
                    loaded.Add(next.FullName, next);
                }

                var parsed = new AssemblyName(e.Name);

                Assembly useAssembly;
                if (loaded.TryGetValue(parsed.FullName, out useAssembly)) return useAssembly;
                if (hosted.TryGetValue(parsed.FullName, out useAssembly)) return useAssembly;

                foreach (var assembly in loaded)
                {
                    var avn = new AssemblyName(assembly.Key);
                    // For example, a request for version 2.0 of an assembly is served by a loaded
                    // 1.5 copy that has the same name and token. Tokens are compared through their
                    // Base64 text.
                    if (Convert.ToBase64String(avn.GetPublicKeyToken()) != Convert.ToBase64String(parsed.GetPublicKeyToken()) || avn.Name != parsed.Name) continue;
                    useAssembly = assembly.Value;
                    break;
                }
                // Null when no candidate matches, which leaves the failure to the runtime.
                return useAssembly;
            };

            while (remaining.Count > 0)
            {
                var next = Assembly.Load(remaining.Dequeue());
                loaded.Add(next.FullName, next);
            }

            return loaded;
        }

        /// <summary>
        /// Prefers ISubscribeTo&lt;StorageEvent&gt; and passes the raw event keyed by its document
        /// id. Otherwise it falls back to ISubscribeTo&lt;LogEventData&gt;. Any failure, including
        /// a reactor that implements neither interface, is logged against this instance and not
        /// rethrown to the caller.
        /// </summary>
        public void Send(StorageEvent storageEvent)
        {
            try
            {
                var subscriber = _mainReactor as ISubscribeTo<StorageEvent>;
                if (subscriber != null)
                {
                    var evt = new Event<StorageEvent>(storageEvent.MakeKey().ToEventDocumentId(),
                        storageEvent.Hash,
                        storageEvent.UtcTimestamp,
                        storageEvent);

                    subscriber.On(evt);
                    return;
                }

                var subscriberLegacy = _mainReactor as ISubscribeTo<LogEventData>;
                if (subscriberLegacy != null)
                {
                    SendLogEventData(subscriberLegacy, storageEvent);
                    return;
                }

                throw new SeqException("The app doesn't support any recognized subscriber interfaces.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "The event {EventId} could not be sent to {AppInstanceTitle}.", storageEvent.MakeKey().ToEventDocumentId(), _appInstance.Title);
            }
        }

        /// <summary>
        /// Deserializes the stored document into a StructuredEvent, then copies its level,
        /// exception, timestamp, properties and message fields into a LogEventData.
        /// </summary>
        void SendLogEventData(ISubscribeTo<LogEventData> reactor, StorageEvent se)
        {
            var dse = new StructuredEvent(
                se.MakeKey(),
                se.Hash,
                MemoryEncoding.Serializer.Deserialize(se.Document, null));

            var id = dse.Key.ToEventDocumentId();

            var ed = new LogEventData
            {
                Id = id,
                Level = GetLevel(dse.Level),
                Exception = dse.Exception,
                LocalTimestamp = dse.GetTimestamp()
            };

            // Only events that have properties can be recognised as loopback; an event without
            // properties is always delivered.
            if (dse.Properties != null)
            {
                // Copied into a new read-only dictionary, so the reactor cannot change the
                // structured event's own property collection.
                ed.Properties = new ReadOnlyDictionary<string, object>(dse.Properties.ToDictionary(kv => kv.Key, kv => kv.Value));

                // Don't support "loopback" recursion into self; can still happen where, e.g, A writes and A and B both
                // receive the event. In such topologies using parent IDs and resumption tokens is a better approach.
                if (!_hostedApp.AllowReprocessing)
                {
                    object originator;
                    if (ed.Properties.TryGetValue(AppInstanceIdPropertyName, out originator) && _appInstance.Id.Equals(originator))
                        return;
                }
            }
            
            ed.RenderedMessage = dse.RenderedMessage;
            ed.MessageTemplate = dse.MessageTemplate;

            var evt = new Event<LogEventData>(id,
                dse.Hash,
                dse.UtcTimestamp,
                ed);

            reactor.On(evt);
        }

        /// <summary>
        /// Matches level names case-sensitively. Any other value, including null, maps to
        /// Information.
        /// </summary>
        static LogEventLevel GetLevel(string level)
        {
            switch (level)
            {
                case "Verbose":
                    return LogEventLevel.Verbose;
                case "Debug":
                    return LogEventLevel.Debug;
                case "Information":
                    return LogEventLevel.Information;
                case "Warning":
                    return LogEventLevel.Warning;
                case "Error":
                    return LogEventLevel.Error;
                case "Fatal":
                    return LogEventLevel.Fatal;
                default:
                    return LogEventLevel.Information;
            }
        }

        public App App { get; }
        public ILogger Logger { get; }
        public Apps.Host Host { get; }

        public string StoragePath => _settings.StoragePath;

        /// <summary>
        /// The reactor is disposed only if it implements IDisposable. Removing a null handler does
        /// nothing, so this is also harmless for in-process and byte-loaded apps.
        /// </summary>
        public void Dispose()
        {
            var disp = _mainReactor as IDisposable;
            disp?.Dispose();
            AppDomain.CurrentDomain.AssemblyResolve -= _packageResolver;
            _packageResolver = null;
        }
    }
}
