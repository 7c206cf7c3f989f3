/*
 * Builds two Serilog pipelines over the same destinations and routes audit events into them,
 * stamping each event with session, sequence, principal and HTTP request details. When auditing is
 * off, the constructor leaves sinkless loggers and Emit returns at once. Record and Begin events
 * go through the begin logger, whose audit sinks surface write failures and force file writes to
 * disk; other kinds use ordinary sinks. Both file sinks share one stream and one monitor. Any
 * failure while building or writing an event is recorded in the status tracker and rethrown as
 * AuditFailedException.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;
using Seq.Config;
using Seq.Data.Shared;
using Seq.Engine.Time;
using Seq.Server.Features.Security;
using Seq.Util.Cryptography;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Compact;
using IClock = Seq.Engine.Time.IClock;

namespace Seq.Server.Features.Audit;

sealed class AuditLog : IAuditLog, IDisposable
{
    readonly AuditStatusTracker _statusTracker;
    readonly IHttpContextAccessor _httpContextAccessor;
    readonly Logger _beginLog;
    readonly Logger _completionLog;
    /// <summary>
    /// A random 20-character nonce per instance, attached to every event and used in the file name,
    /// so each instance writes a distinct file.
    /// </summary>
    readonly ScalarValue _auditSession;
    readonly FileStream? _auditFile;

    /// <summary>
    /// Incremented atomically in Emit; it starts at zero, so the first event carries 1.
    /// </summary>
    ulong _lastSequenceNumber;

    public bool IsEnabled { get; }

    public AuditLog(SeqAuditConfig auditConfig, AuditStatusTracker statusTracker, IClock clock, IHttpContextAccessor? httpContextAccessor = null)
    {
        _statusTracker = statusTracker;
        // Stored even when null; it is only read in Emit, which returns early unless auditing is
        // enabled, and the check below rejects null in that case.
        _httpContextAccessor = httpContextAccessor!;

        if (!auditConfig.WillEnableAuditing())
        {
            // These loggers have no sinks and exist only so the fields are set; IsEnabled stays
            // false, so Emit never writes to them.
            _beginLog = new LoggerConfiguration().CreateLogger();
            _completionLog = new LoggerConfiguration().CreateLogger();
            _auditSession = new ScalarValue(null);
            return;
        }

        if (httpContextAccessor == null)
            throw new ArgumentNullException(nameof(httpContextAccessor), "`HttpContextAccessor` is required when auditing is enabled.");

        IsEnabled = true;
        _auditSession = new ScalarValue(Nonce.Generate(20));

        var shippingToServer = !string.IsNullOrWhiteSpace(auditConfig.AuditServerUrl);
        var shippingToFile = !string.IsNullOrWhiteSpace(auditConfig.AuditPath);
        var sharedMonitor = new object();

        if (shippingToFile)
        {
            if (!Directory.Exists(auditConfig.AuditPath))
                Directory.CreateDirectory(auditConfig.AuditPath!);

            // Joins the UTC date as yyyyMMdd with the session nonce, giving
            // seq-audit-<date>-<nonce>.ndjson.
            var fileName = $"seq-audit-{clock.UtcNow:yyyyMMdd}-{_auditSession.Value}.ndjson";
            var filePath = Path.Combine(auditConfig.AuditPath!, fileName);

            // FileShare.ReadWrite lets other processes open and read the file while it is being
            // appended to.
            _auditFile = File.Open(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        }

        {
            // Begin logger: AuditTo sinks report write failures back to the caller, so a Begin or
            // Record event that cannot be stored makes Emit throw before the operation proceeds.
            var loggerConfig = ConfigureLogger(new LoggerConfiguration());

            if (shippingToServer)
            {
                loggerConfig.AuditTo.Seq(auditConfig.AuditServerUrl!, apiKey: auditConfig.AuditServerApiKey);
            }

            if (shippingToFile)
            {
                // This sink flushes through to disk on every event.
                loggerConfig.AuditTo.Sink(new AuditFileSink(_auditFile!, sharedMonitor, true));
            }

            _beginLog = loggerConfig.CreateLogger();
        }

        {
            // Completion logger: WriteTo sinks do not throw on failure, and this Seq sink accepts
            // event bodies up to 256 * 1024 = 262144 bytes.
            var loggerConfig = ConfigureLogger(new LoggerConfiguration());

            if (shippingToServer)
            {
                loggerConfig.WriteTo.Seq(
                    eventBodyLimitBytes: 256 * 1024,
                    serverUrl: auditConfig.AuditServerUrl!,
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    apiKey: auditConfig.AuditServerApiKey);
            }

            if (shippingToFile)
            {
                // This sink flushes only the stream's buffer, not through to disk.
                loggerConfig.WriteTo.Sink(new AuditFileSink(_auditFile!, sharedMonitor, false));
            }

            _completionLog = loggerConfig.CreateLogger();
        }
    }

    static LoggerConfiguration ConfigureLogger(LoggerConfiguration loggerConfiguration)
    {
        // Both loggers share this setup. The Verbose minimum means no audit event is dropped by
        // level. Salted hashes and ciphertexts are logged as opaque scalars, and documents are
        // expanded by AuditedDocumentDestructuringPolicy.
        return loggerConfiguration
            .MinimumLevel.Verbose()
            .Destructure.AsScalar<SaltedHash>()
            .Destructure.AsScalar<SaltedCiphertext>()
            .Destructure.With<AuditedDocumentDestructuringPolicy>();
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public void Emit(ISeqPrincipal principal, string category, string operation, Guid operationId, AuditEvent kind, Exception? exception, Action<Action<string, object, bool>> addProperties, string eventMessageTemplate, params object[] eventArgs)
    {
        if (!IsEnabled) return;

        // Record and Begin use the begin logger; any other kind, such as Advise, Complete, Fail or
        // Abandon, uses the completion logger.
        var log = kind is AuditEvent.Record or AuditEvent.Begin ? _beginLog : _completionLog;

        try
        {
            // Binding turns the template and positional arguments into a parsed template and named
            // properties; for example, "Deleted {Id}" with arguments [7] yields the property Id =
            // 7.
            if (!log.BindMessageTemplate(eventMessageTemplate, eventArgs, out var template, out var properties))
                throw new ArgumentException($"The event message template for {category}/{operation}/{kind} could not be bound.");

            // Dictionary.Add below throws on a duplicate name. A template property that clashes
            // with a built-in name, such as {Category}, or a repeated extra property therefore
            // fails the whole event.
            var propertiesLookup = properties.ToDictionary(kv => kv.Name, kv => kv.Value);

            propertiesLookup.Add("AuditSession", _auditSession);
            // Interlocked keeps the numbers unique and increasing across concurrent calls.
            propertiesLookup.Add("SequenceNumber", new ScalarValue(Interlocked.Increment(ref _lastSequenceNumber)));
            propertiesLookup.Add("Principal", new ScalarValue(principal.ToString()));
            propertiesLookup.Add("PrincipalId", new ScalarValue(principal.Id));
            propertiesLookup.Add("PrincipalType", new ScalarValue(GetPrincipalType(principal)));
            propertiesLookup.Add("OnBehalfOfUserId", new ScalarValue(principal.OnBehalfOfUserId));
            propertiesLookup.Add("Category", new ScalarValue(category));
            propertiesLookup.Add("Operation", new ScalarValue(operation));
            propertiesLookup.Add("OperationId", new ScalarValue(operationId));
            propertiesLookup.Add("Event", new ScalarValue(kind));

            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext is not null)
            {
                propertiesLookup.Add("HttpRequestPath", new ScalarValue(httpContext.Request.Path));
                propertiesLookup.Add("HttpRequestMethod", new ScalarValue(httpContext.Request.Method));
                propertiesLookup.Add("RemoteIPAddress", new ScalarValue(httpContext.Connection.RemoteIpAddress?.ToString()));

                // Each header value becomes one sequence element. Without the header, the property
                // is still added with a null value.
                LogEventPropertyValue headerValues = httpContext.Request.Headers.TryGetValue("X-Forwarded-For", out var forwardedFor)
                    ? new SequenceValue(forwardedFor.ToArray().Select(h => new ScalarValue(h)))
                    : new ScalarValue(null);

                propertiesLookup.Add("XForwardedFor", headerValues);
            }

            // The caller's callback receives Add and may attach any number of extra properties,
            // each bound through the same logger's destructuring rules.
            addProperties(Add);

            void Add(string name, object value, bool serialize)
            {
                if (!log.BindProperty(name, value, serialize, out var attachedProperty))
                {
                    throw new ArgumentException(
                        $"Property {name} for {category}/{operation}/{kind} could not be bound.");
                }

                propertiesLookup.Add(attachedProperty.Name, attachedProperty.Value);
            }

            // The timestamp is taken from DateTimeOffset.Now, and every audit event is written at
            // Information level.
            var evt = new LogEvent(
                DateTimeOffset.Now,
                LogEventLevel.Information,
                exception,
                template,
                propertiesLookup.Select(p => new LogEventProperty(p.Key, p.Value)));

            log.Write(evt);

            // A success replaces any previously recorded failure and clears its error.
            _statusTracker.SetLastAuditingResult(true, null);
        }
        catch (Exception ex)
        {
            // Binding errors, duplicate property names and audit sink failures all land here, so
            // callers see one exception type and the status tracker reports the error.
            _statusTracker.SetLastAuditingResult(false, ex);
            throw new AuditFailedException("Auditing failed; the operation cannot continue.", ex);
        }
    }

    /// <summary>
    /// Known principal types map to fixed labels; any other type falls back to its runtime class
    /// name.
    /// </summary>
    static string GetPrincipalType(ISeqPrincipal principal) =>
        principal switch
        {
            Seq.Data.Inputs.ApiKey => nameof(Seq.Data.Inputs.ApiKey),
            Seq.Data.Users.User => nameof(Seq.Data.Users.User),
            DefaultPublicPrincipal => "Public",
            AuditSystemPrincipal => "System",
            _ => principal.GetType().Name
        };

    public void Dispose()
    {
        // The loggers are disposed before the file stream their file sinks write into.
        _beginLog.Dispose();
        _completionLog.Dispose();
        _auditFile?.Dispose();
    }
}
