/*
 * Audit category and operation names for API keys. Each operation constant equals its own
 * identifier through nameof. Each is also tagged with the Begin sequence and carries a Description
 * attribute.
 */
using System.ComponentModel;

namespace Seq.Features.Audit.Events.ApiKeys;

[AuditEventCategory(Category)]
static class AuditedApiKeyOperation
{
    [Description("Events relating to API keys.")]
    public const string Category = "ApiKey";

    [AuditSequence(AuditEventSequence.Begin), Description("An API key is created.")]
    public const string Create = nameof(Create);

    [AuditSequence(AuditEventSequence.Begin), Description("An API key is updated.")]
    public const string Update = nameof(Update);

    [AuditSequence(AuditEventSequence.Begin), Description("An API key is removed.")]
    public const string Remove = nameof(Remove);
}
