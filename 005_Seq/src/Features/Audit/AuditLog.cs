/*
 * Writes structured audit events through two Serilog loggers that share the same destinations: a
 * Seq server, an NDJSON file, or both. Record and Begin events go through the begin logger, whose
 * AuditTo sinks throw failures back to the caller and flush the file to disk. All other kinds go
 * through the completion logger with ordinary WriteTo sinks. Emit adds session, sequence,
 * principal, operation and HTTP request properties, then reports the outcome to
 * AuditStatusTracker. When config disables auditing, the loggers have no sinks and Emit returns at
 * once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Http;
using Seq.Config;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Compact;
using Serilog.Parsing;
// ReSharper disable AssignNullToNotNullAttribute
// ReSharper disable UnusedMember.Global

#nullable enable

namespace Seq.Features.Audit;

sealed class AuditLog : IAuditLog, IDisposable
{
    readonly AuditStatusTracker _statusTracker;
    readonly IHttpContextAccessor? _httpContextAccessor;
    // We emit to the file-based audit log synchronously; we don't want to lose audit logs if the process is terminated.
    // ("Audit log abandonment" is an event we do record.)
    readonly Logger _beginLog, _completionLog;
    /// <summary>
    /// Identifies this audit session; the same value appears in every event and in the file name.
    /// </summary>
    readonly ScalarValue _auditSession;
    readonly FileStream? _auditFile;
    /// <summary>
    /// Starts at 0, so the first event written gets sequence number 1.
    /// </summary>
    ulong _lastSequenceNumber;
    public bool IsEnabled { get; }

    public AuditLog(SeqAuditConfig auditConfig, AuditStatusTracker statusTracker, Seq.Engine.Time.IClock clock,
        IHttpContextAccessor? httpContextAccessor = null)
    {
        _statusTracker = statusTracker;
        _httpContextAccessor = httpContextAccessor;

        if (!auditConfig.WillEnableAuditing())
        {
            // Disabled case: sinkless loggers keep the readonly fields non-null, and IsEnabled
            // stays false.
            _beginLog = new LoggerConfiguration().CreateLogger();
            _completionLog = new LoggerConfiguration().CreateLogger();
            _auditSession = new ScalarValue(null);
            return;
        }

        // Required only when auditing is on, because Emit dereferences the accessor with a
        // null-forgiving operator.
        if (httpContextAccessor == null)
            throw new ArgumentNullException(nameof(httpContextAccessor),
                "`HttpContextAccessor` is required when auditing is enabled.");

        IsEnabled = true;
        _auditSession = new ScalarValue(Seq.Util.Cryptography.Nonce.Generate(20));

        var hasAuditServerUrl = !string.IsNullOrWhiteSpace(auditConfig.AuditServerUrl);
        var hasAuditPath = !string.IsNullOrWhiteSpace(auditConfig.AuditPath);
        // Both file sinks lock on this one object, so begin and completion writes never interleave
        // in the shared stream.
        var sharedSync = new object();

        if (hasAuditPath)
        {
            if (!Directory.Exists(auditConfig.AuditPath))
                Directory.CreateDirectory(auditConfig.AuditPath!);

            // One file per session, named from the current UTC date and the session value.
            // FileShare.ReadWrite lets others open the file while it is being written.
            var fileName = $"seq-audit-{clock.UtcNow:yyyyMMdd}-{_auditSession.Value}.ndjson";
            var fullPath = Path.Combine(auditConfig.AuditPath!, fileName);
            _auditFile = File.Open(fullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        }

        // Shared by both loggers: capture every level, and log SaltedHash and SaltedCiphertext as
        // scalars rather than as structures.
        LoggerConfiguration ConfigureLogger(LoggerConfiguration loggerConfiguration)
        {
            return loggerConfiguration
                .MinimumLevel.Is(LogEventLevel.Verbose)
                .Destructure.AsScalar<Seq.Data.Shared.SaltedHash>()
                .Destructure.AsScalar<Seq.Data.Shared.SaltedCiphertext>()
                .Destructure.With<AuditedDocumentDestructuringPolicy>();
        }

        var beginLoggerConfiguration = ConfigureLogger(new LoggerConfiguration());

        if (hasAuditServerUrl)
            beginLoggerConfiguration.AuditTo.Seq(auditConfig.AuditServerUrl!, apiKey: auditConfig.AuditServerApiKey);

        if (hasAuditPath)
            beginLoggerConfiguration.AuditTo.Sink(new AuditFileSink(_auditFile!, sharedSync, true));

        _beginLog = beginLoggerConfiguration.CreateLogger();

        var completionLoggerConfiguration = ConfigureLogger(new LoggerConfiguration());

        if (hasAuditServerUrl)
        {
            completionLoggerConfiguration
                .WriteTo.Seq(auditConfig.AuditServerUrl!,
                    apiKey: auditConfig.AuditServerApiKey);
        }

        if (hasAuditPath)
            completionLoggerConfiguration.WriteTo.Sink(new AuditFileSink(_auditFile!, sharedSync, false));

        _completionLog = completionLoggerConfiguration.CreateLogger();
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public void Emit(
#pragma warning disable CS0618
        Security.ISeqPrincipal principal,
#pragma warning restore CS0618
        string category, string operation, Guid operationId, AuditEvent kind, Exception? exception,
        Action<Action<string, object, bool>> addProperties,
        [StructuredMessageTemplate] string eventMessageTemplate,
        params object[] eventArgs)
    {
        if (!IsEnabled)
            return;

        // Record and Begin use the throwing, disk-flushed logger, so a failed write stops the
        // caller before the audited work. Advise, Complete, Fail and Abandon use the completion
        // logger.
        var log = kind is AuditEvent.Record or AuditEvent.Begin ? _beginLog : _completionLog;

        try
        {
            // Set up the message template properties from the dynamic template content.
            if (!log.BindMessageTemplate(eventMessageTemplate, eventArgs, out var template, out var properties))
                throw new ArgumentException(
                    $"The event message template for {category}/{operation}/{kind} could not be bound.");

            var boundProperties = properties.ToDictionary(kv => kv.Name, kv => kv.Value);

            boundProperties.Add("AuditSession", _auditSession);
            // Interlocked keeps numbers unique when Emit runs on several threads at once.
            boundProperties.Add("SequenceNumber",
                new ScalarValue(Interlocked.Increment(ref _lastSequenceNumber)));

            boundProperties.Add("Principal", new ScalarValue(principal.ToString()));
            boundProperties.Add("PrincipalId", new ScalarValue(principal.Id));
            boundProperties.Add("PrincipalType", new ScalarValue(GetPrincipalType(principal)));
            boundProperties.Add("OnBehalfOfUserId", new ScalarValue(principal.OnBehalfOfUserId));

            boundProperties.Add("Category", new ScalarValue(category));
            boundProperties.Add("Operation", new ScalarValue(operation));
            boundProperties.Add("OperationId", new ScalarValue(operationId));
            boundProperties.Add("Event", new ScalarValue(kind));

            // HttpContext is null outside a request, and then the request properties are omitted.
            var httpContext = _httpContextAccessor!.HttpContext;
            if (httpContext != null)
            {
                boundProperties.Add("HttpRequestPath", new ScalarValue(httpContext.Request.Path));
                boundProperties.Add("HttpRequestMethod", new ScalarValue(httpContext.Request.Method));
                boundProperties.Add("RemoteIPAddress",
                    new ScalarValue(httpContext.Connection.RemoteIpAddress?.ToString()));

                // Every X-Forwarded-For value is kept as a sequence; when the header is absent, a
                // null scalar is recorded rather than omitting the property.
                var forwarded = httpContext.Request.Headers.TryGetValue("X-Forwarded-For", out var values)
                    ? (LogEventPropertyValue)new SequenceValue(values.ToArray().Select(h => new ScalarValue(h)))
                    : new ScalarValue(null);
                boundProperties.Add("XForwardedFor", forwarded);
            }

            // Callers add extra properties through this callback. Dictionary.Add throws if a name
            // clashes with a template or built-in property, and that surfaces as an audit failure.
            addProperties((name, value, serialize) =>
            {
                // Bind user-added properties using Serilog's destructurer.
                if (!log.BindProperty(name, value, serialize, out var p))
                    throw new ArgumentException($"Property {name} for {category}/{operation}/{kind} could not be bound.");
                boundProperties.Add(p.Name, p.Value);
            });

            // The level is Information for every kind; the timestamp keeps the local offset.
            var logEvent = new LogEvent(DateTimeOffset.Now, LogEventLevel.Information, exception,
                template, boundProperties.Select(p => new LogEventProperty(p.Key, p.Value)));

            log.Write(logEvent);

            _statusTracker.SetLastAuditingResult(wasSuccessful: true, null);
        }
        catch (Exception e)
        {
            // Any failure, whether in binding, a name clash or a sink, is recorded in the tracker
            // and rethrown wrapped in AuditFailedException.
            _statusTracker.SetLastAuditingResult(wasSuccessful: false, e);
            throw new AuditFailedException("Auditing failed; the operation cannot continue.", e);
        }
    }


    /// <summary>
    /// Falls back to the runtime type name for principal kinds not listed.
    /// </summary>
    static string GetPrincipalType(
#pragma warning disable CS0618 // Type or member is obsolete
        Seq.Features.Security.ISeqPrincipal principal)
#pragma warning restore CS0618
    {
        return principal switch
        {
            Seq.Data.Inputs.ApiKey => "ApiKey",
            Seq.Data.Users.User => "User",
            Seq.Features.Security.DefaultPublicPrincipal => "Public",
            AuditSystemPrincipal => "System",
            _ => principal.GetType().Name
        };
    }

    /// <summary>
    /// Loggers are disposed before the file stream their sinks write to.
    /// </summary>
    public void Dispose()
    {
        _beginLog.Dispose();
        _completionLog.Dispose();
        _auditFile?.Dispose();
    }
}
