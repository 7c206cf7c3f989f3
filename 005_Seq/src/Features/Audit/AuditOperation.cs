/*
 * Front end for writing audit events. The static Record and Advise methods write a single event
 * under a fresh operation id. Begin writes a Begin event and returns an operation object, which is
 * ended once by Complete, Fail or Abandon; each of these writes one more event with the same id,
 * category, operation and principal. Disposing an operation that was never ended writes a Fail
 * event, so a using block records an unexpected exit as a failure. When auditing is disabled,
 * Begin returns a shared no-op operation, so callers can use the same code either way.
 */
using System;
using JetBrains.Annotations;
using Serilog;
using Serilog.Core;

namespace Seq.Features.Audit;

#nullable enable

abstract class AuditOperation : IDisposable
{
    /// <summary>
    /// Shared callback that adds no extra properties, used by the overloads that take no
    /// addProperties.
    /// </summary>
    static readonly Action<Action<string, object, bool>> NoProperties = _ => { };
    public static AuditOperation None => SilentAuditOperation.Instance;

#pragma warning disable CS0618 // Type or member is obsolete
    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static void Record(IAuditLog auditLog, Security.ISeqPrincipal principal, string category, string operation, [StructuredMessageTemplate] string eventMessageTemplate,
        params object[] eventArgs)
#pragma warning restore CS0618 // Type or member is obsolete
    {
        Record(auditLog, principal, category, operation, NoProperties, eventMessageTemplate, eventArgs);
    }

#pragma warning disable CS0618 // Type or member is obsolete
    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static void Record(IAuditLog auditLog, Security.ISeqPrincipal principal, string category, string operation, Action<Action<string, object, bool>> addProperties, [StructuredMessageTemplate] string eventMessageTemplate,
        params object[] eventArgs)
#pragma warning restore CS0618 // Type or member is obsolete
    {
        if (!auditLog.IsEnabled)
            return;

        // A fresh id per call, since a Record event stands alone and no later event shares it.
        var operationId = Guid.NewGuid();

        auditLog.Emit(principal, category, operation, operationId, AuditEvent.Record, null, addProperties, eventMessageTemplate, eventArgs);
    }

#pragma warning disable CS0618 // Type or member is obsolete
    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static void Advise(IAuditLog auditLog, Security.ISeqPrincipal principal, string category, string operation, [StructuredMessageTemplate] string eventMessageTemplate,
        params object[] eventArgs)
#pragma warning restore CS0618 // Type or member is obsolete
    {
        Advise(auditLog, principal, category, operation, null, NoProperties, eventMessageTemplate, eventArgs);
    }

#pragma warning disable CS0618 // Type or member is obsolete
    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static void Advise(IAuditLog auditLog, Security.ISeqPrincipal principal, string category, string operation, Exception? exception, Action<Action<string, object, bool>> addProperties, [StructuredMessageTemplate] string eventMessageTemplate,
        params object[] eventArgs)
#pragma warning restore CS0618 // Type or member is obsolete
    {
        if (!auditLog.IsEnabled)
            return;

        var operationId = Guid.NewGuid();

        auditLog.Emit(principal, category, operation, operationId, AuditEvent.Advise, exception, addProperties, eventMessageTemplate, eventArgs);
    }

#pragma warning disable CS0618 // Type or member is obsolete
    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static AuditOperation Begin(IAuditLog auditLog, Security.ISeqPrincipal principal, string category, string operation, [StructuredMessageTemplate] string eventMessageTemplate,
        params object[] eventArgs)
#pragma warning restore CS0618 // Type or member is obsolete
    {
        return Begin(auditLog, principal, category, operation, NoProperties, eventMessageTemplate, eventArgs);
    }

#pragma warning disable CS0618 // Type or member is obsolete
    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static AuditOperation Begin(IAuditLog auditLog, Security.ISeqPrincipal principal, string category, string operation, Action<Action<string, object, bool>> addProperties,[StructuredMessageTemplate] string eventMessageTemplate,
        params object[] eventArgs)
#pragma warning restore CS0618 // Type or member is obsolete
    {
        // With the no-op instance, the caller's later Complete, Fail, Abandon or Dispose calls
        // write nothing.
        if (!auditLog.IsEnabled)
            return None;

        var operationId = Guid.NewGuid();

        // If Emit throws here, the exception propagates and no operation object is returned, so no
        // end event can follow.
        auditLog.Emit(principal, category, operation, operationId, AuditEvent.Begin, null, addProperties,
            eventMessageTemplate, eventArgs);

        return new ActiveAuditOperation(auditLog, principal, category, operation, operationId);
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public void Fail([StructuredMessageTemplate] string eventMessageTemplate, params object[] eventArgs)
    {
        Fail(null, eventMessageTemplate, eventArgs);
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public void Abandon([StructuredMessageTemplate] string eventMessageTemplate, params object[] eventArgs)
    {
        Abandon(null, eventMessageTemplate, eventArgs);
    }

    /// <summary>
    /// Helps callers choose between Fail and Abandon. Bad-request, SCIM and document-conflict
    /// exceptions give true; any other exception, or null, gives false.
    /// </summary>
    public static bool ShouldAbandon(Exception exception)
    {
        // If the error response came from clientside (the operation did not fail) and the state was unchanged, abandon instead of failing.
        // 4xx codes, 409s...
        return exception is Web.BadRequestException ||
                        exception is Web.Scim.ScimException ||
                        exception is Seq.Metastore.DocumentConflictException;
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public abstract void Complete([StructuredMessageTemplate] string eventMessageTemplate, params object[] eventArgs);
    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public abstract void Fail(Exception? exception, [StructuredMessageTemplate] string eventMessageTemplate, params object[] eventArgs);
    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public abstract void Abandon(Exception? exception, [StructuredMessageTemplate] string eventMessageTemplate, params object[] eventArgs);
#pragma warning disable CS0618 // Type or member is obsolete
    /// <summary>
    /// Events written afterwards by Complete, Fail, Abandon or Dispose carry the new principal; the
    /// Begin event already written keeps the original one.
    /// </summary>
    public abstract void SetPrincipal(Security.ISeqPrincipal principal);
#pragma warning restore CS0618
    public abstract void Dispose();

    protected AuditOperation()
    {
    }

    /// <summary>
    /// No-op used when auditing is disabled. It holds no state, so one shared instance serves every
    /// caller.
    /// </summary>
    class SilentAuditOperation : AuditOperation
    {
        public static readonly AuditOperation Instance = new SilentAuditOperation();
        public override void Complete(string eventMessageTemplate, params object[] eventArgs)
        {
        }

        public override void Fail(Exception? exception, string eventMessageTemplate, params object[] eventArgs)
        {
        }

        public override void Abandon(Exception? exception, string eventMessageTemplate, params object[] eventArgs)
        {
        }

        public override void SetPrincipal(Security.ISeqPrincipal principal)
        {
        }

        public override void Dispose()
        {
        }
    }

    /// <summary>
    /// Keeps what Begin emitted, so every end event shares its operation id, category and
    /// operation.
    /// </summary>
    class ActiveAuditOperation : AuditOperation
    {
        readonly IAuditLog _auditLog;
#pragma warning disable CS0618
        Security.ISeqPrincipal _principal;
#pragma warning restore CS0618
        readonly string _category;
        readonly string _operation;
        readonly Guid _operationId;
        /// <summary>
        /// Set before Emit is called, so even if Emit throws, the operation counts as ended and a
        /// later Dispose does not write a second Fail.
        /// </summary>
        bool _ended;

#pragma warning disable CS0618 // Type or member is obsolete
        public ActiveAuditOperation(IAuditLog auditLog, Security.ISeqPrincipal principal, string category, string operation, Guid operationId)
#pragma warning restore CS0618 // Type or member is obsolete
        {
            _auditLog = auditLog;
            _principal = principal;
            _category = category;
            _operation = operation;
            _operationId = operationId;
        }

        public override void Complete([StructuredMessageTemplate] string eventMessageTemplate, params object[] eventArgs)
        {
            // Ending twice throws instead of writing a second end event under the same id.
            if (_ended)
                throw new InvalidOperationException("The auditable operation has already ended.");

            _ended = true;
            _auditLog.Emit(_principal, _category, _operation, _operationId,
                AuditEvent.Complete, null, NoProperties, eventMessageTemplate, eventArgs);
        }

        public override void Fail(Exception? exception, [StructuredMessageTemplate] string eventMessageTemplate, params object[] eventArgs)
        {
            if (_ended)
                throw new InvalidOperationException("The auditable operation has already ended.");

            _ended = true;
            _auditLog.Emit(_principal, _category, _operation, _operationId,
                AuditEvent.Fail, exception, NoProperties, eventMessageTemplate, eventArgs);
        }

        public override void Abandon(Exception? exception, [StructuredMessageTemplate] string eventMessageTemplate, params object[] eventArgs)
        {
            if (_ended)
                throw new InvalidOperationException("The auditable operation has already ended.");

            _ended = true;
            _auditLog.Emit(_principal, _category, _operation, _operationId,
                AuditEvent.Abandon, exception, NoProperties, eventMessageTemplate, eventArgs);
        }

        public override void SetPrincipal(Security.ISeqPrincipal principal)
        {
            _principal = principal;
        }

        /// <summary>
        /// After Complete, Fail or Abandon this does nothing. Otherwise it writes a Fail with no
        /// exception, because no cause is known here.
        /// </summary>
        public override void Dispose()
        {
            if (_ended)
                return;

            _ended = true;
            _auditLog.Emit(_principal, _category, _operation, _operationId,
                AuditEvent.Fail, null, NoProperties, "The operation failed without recording an exception.");
        }
    }
}
