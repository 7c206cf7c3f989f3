/*
 * Wraps IAuditLog.Emit in a small lifecycle API. Record and Advise write a single event with a
 * fresh operation id. Begin writes a Begin event and returns an ActiveAuditOperation that carries
 * the same id, category and operation into exactly one ending event: Complete, Fail or Abandon, or
 * a Fail emitted by Dispose if none was called. When auditing is disabled, Begin returns a shared
 * silent instance whose methods do nothing, so callers use one pattern either way.
 */
using Seq.Server.Features.Security;
using Serilog.Core;

namespace Seq.Server.Features.Audit;

abstract class AuditOperation : IDisposable
{
    /// <summary>
    /// Returned by Begin when auditing is off. Every member is a no-op, so repeated Complete or
    /// Dispose calls never throw here.
    /// </summary>
    class SilentAuditOperation : AuditOperation
    {
        public static readonly AuditOperation Instance = new SilentAuditOperation();

        public override void Complete(string eventMessageTemplate, params object[] eventArgs) { }
        public override void Fail(Exception? exception, string eventMessageTemplate, params object[] eventArgs) { }
        public override void Abandon(Exception? exception, string eventMessageTemplate, params object[] eventArgs) { }
        public override void SetPrincipal(ISeqPrincipal principal) { }

        public override void Dispose() { }
    }

    /// <summary>
    /// A shared callback for events that attach no extra properties.
    /// </summary>
    static readonly Action<Action<string, object, bool>> NoProperties = _ => { };

    public static AuditOperation None => SilentAuditOperation.Instance;

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static void Record(IAuditLog auditLog, ISeqPrincipal principal, string category, string operation, string eventMessageTemplate, params object[] eventArgs)
    {
        Record(auditLog, principal, category, operation, NoProperties, eventMessageTemplate, eventArgs);
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static void Record(IAuditLog auditLog, ISeqPrincipal principal, string category, string operation, Action<Action<string,object,bool>> addProperties, string eventMessageTemplate, params object[] eventArgs)
    {
        // Checked before Emit so that no Guid is generated when auditing is disabled.
        if (!auditLog.IsEnabled) return;

        // Each Record is its own operation, so its id links to no other event.
        var operationId = Guid.NewGuid();
        auditLog.Emit(principal, category, operation, operationId, AuditEvent.Record, null!, addProperties, eventMessageTemplate, eventArgs);
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static void Advise(IAuditLog auditLog, ISeqPrincipal principal, string category, string operation, string eventMessageTemplate, params object[] eventArgs)
    {
        Advise(auditLog, principal, category, operation, null, NoProperties, eventMessageTemplate, eventArgs);
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static void Advise(IAuditLog auditLog, ISeqPrincipal principal, string category, string operation,
        Exception? exception, Action<Action<string, object, bool>> addProperties, string eventMessageTemplate,
        params object[] eventArgs)
    {
        if (!auditLog.IsEnabled) return;

        var operationId = Guid.NewGuid();
        auditLog.Emit(principal, category, operation, operationId, AuditEvent.Advise, exception, addProperties, eventMessageTemplate, eventArgs);
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static AuditOperation Begin(IAuditLog auditLog, ISeqPrincipal principal, string category, string operation, string eventMessageTemplate, params object[] eventArgs)
    {
        return Begin(auditLog, principal, category, operation, NoProperties, eventMessageTemplate, eventArgs);
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public static AuditOperation Begin(IAuditLog auditLog, ISeqPrincipal principal, string category, string operation,
        Action<Action<string, object, bool>> addProperties, string eventMessageTemplate, params object[] eventArgs)
    {
        if (!auditLog.IsEnabled) return None;

        var operationId = Guid.NewGuid();
        // If the Begin event cannot be written, Emit throws AuditFailedException and no operation
        // object is returned.
        auditLog.Emit(principal, category, operation, operationId, AuditEvent.Begin, null!, addProperties, eventMessageTemplate, eventArgs);
        return new ActiveAuditOperation(auditLog, principal, category, operation, operationId);
    }

    class ActiveAuditOperation : AuditOperation
    {
        readonly IAuditLog _auditLog;
        ISeqPrincipal _principal;
        readonly string _category;
        readonly string _operation;
        readonly Guid _operationId;
        /// <summary>
        /// Set before the ending event is emitted, so even if Emit throws, the operation counts as
        /// ended and Dispose will not emit a second Fail.
        /// </summary>
        bool _ended;

        public ActiveAuditOperation(IAuditLog auditLog, ISeqPrincipal principal, string category, string operation, Guid operationId)
        {
            _auditLog = auditLog;
            _principal = principal;
            _category = category;
            _operation = operation;
            _operationId = operationId;
        }

        public override void Complete(string eventMessageTemplate, params object[] eventArgs)
        {
            // A second ending call, for example Fail after Complete, throws instead of emitting
            // another event for the same id.
            if (_ended) throw new InvalidOperationException("The auditable operation has already ended.");
            _ended = true;

            _auditLog.Emit(_principal, _category, _operation, _operationId, AuditEvent.Complete, null!, NoProperties, eventMessageTemplate, eventArgs);
        }

        public override void Fail(Exception? exception, string eventMessageTemplate, params object[] eventArgs)
        {
            if (_ended) throw new InvalidOperationException("The auditable operation has already ended.");
            _ended = true;

            _auditLog.Emit(_principal, _category, _operation, _operationId, AuditEvent.Fail, exception, NoProperties, eventMessageTemplate, eventArgs);
        }

        public override void Abandon(Exception? exception, string eventMessageTemplate, params object[] eventArgs)
        {
            if (_ended) throw new InvalidOperationException("The auditable operation has already ended.");
            _ended = true;

            _auditLog.Emit(_principal, _category, _operation, _operationId, AuditEvent.Abandon, exception, NoProperties, eventMessageTemplate, eventArgs);
        }

        /// <summary>
        /// Affects only events emitted after this call; the Begin event already carries the earlier
        /// principal.
        /// </summary>
        public override void SetPrincipal(ISeqPrincipal principal)
        {
            _principal = principal;
        }

        /// <summary>
        /// Lets a using block record a Fail when code leaves it without calling an ending method,
        /// for example through an exception. After an ending call it does nothing.
        /// </summary>
        public override void Dispose()
        {
            if (!_ended)
            {
                _ended = true;

                // ReSharper disable once MessageTemplates
                _auditLog.Emit(_principal, _category, _operation, _operationId, AuditEvent.Fail, null!, NoProperties, "The operation failed without recording an exception.");
            }
        }
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public abstract void Complete(string eventMessageTemplate, params object[] eventArgs);

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public abstract void Fail(Exception? exception, string eventMessageTemplate, params object[] eventArgs);

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public abstract void Abandon(Exception? exception, string eventMessageTemplate, params object[] eventArgs);

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public void Fail(string eventMessageTemplate, params object[] eventArgs)
    {
        // The cast selects the exception-taking overload; an untyped null could also bind to this
        // string-first overload.
        Fail((Exception?)null, eventMessageTemplate, eventArgs);
    }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    public void Abandon(string eventMessageTemplate, params object[] eventArgs)
    {
        Abandon((Exception?)null, eventMessageTemplate, eventArgs);
    }

    public abstract void SetPrincipal(ISeqPrincipal principal);

    public abstract void Dispose();
}
