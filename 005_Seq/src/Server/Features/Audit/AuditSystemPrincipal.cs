/*
 * A fixed principal for actions performed by the server itself.
 */
using Seq.Server.Features.Security;

namespace Seq.Server.Features.Audit;

class AuditSystemPrincipal : ISeqPrincipal
{
    public string Id => "principal-system";

    public string? OnBehalfOfUserId => null;
}
