/*
 * Audit log contract plus the property names it reserves. Emit records one event for a principal,
 * category, operation and operation id, with an event kind and an optional exception.
 * addProperties receives a callback taking a name, a value and a bool. MessageTemplateFormatMethod
 * marks eventMessageTemplate as a Serilog template, so analyzers check eventArgs against it.
 */
using System;
using System.Runtime.CompilerServices;
using Seq.Features.Security;
using Serilog.Core;

namespace Seq.Features.Audit;

interface IAuditLog
{
    bool IsEnabled { get; }

    [MessageTemplateFormatMethod("eventMessageTemplate")]
    void Emit(ISeqPrincipal principal, string category, string operation, Guid operationId,
        AuditEvent kind, Exception? exception, Action<Action<string, object, bool>>? addProperties,
        string eventMessageTemplate, params object?[] eventArgs);
}

/// <summary>
/// Reserved audit property names; each constant equals its own identifier.
/// </summary>
static class ReservedAuditPropertyNames
{
    public const string Principal = nameof(Principal);
    public const string PrincipalId = nameof(PrincipalId);
    public const string PrincipalType = nameof(PrincipalType);
    public const string OnBehalfOfUserId = nameof(OnBehalfOfUserId);
    public const string Category = nameof(Category);
    public const string Operation = nameof(Operation);
    public const string AuditSession = nameof(AuditSession);
    public const string SequenceNumber = nameof(SequenceNumber);
    public const string Event = nameof(Event);
    public const string OperationId = nameof(OperationId);
    public const string RemoteIPAddress = nameof(RemoteIPAddress);
    public const string XForwardedFor = nameof(XForwardedFor);
    public const string HttpRequestPath = nameof(HttpRequestPath);
    public const string HttpRequestMethod = nameof(HttpRequestMethod);
}
