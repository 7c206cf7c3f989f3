/*
 * Fixed principal with id "principal-system" and no on-behalf-of user.
 */
namespace Seq.Features.Audit;

#pragma warning disable CS0618
class AuditSystemPrincipal : Security.ISeqPrincipal
#pragma warning restore CS0618
{
    public string Id => "principal-system";
    public string? OnBehalfOfUserId { get; } = null;
}
