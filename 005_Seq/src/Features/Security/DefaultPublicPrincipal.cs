/*
 * A fixed principal with a constant id and no on-behalf-of user; ToString returns the class name.
 */
namespace Seq.Features.Security;

class DefaultPublicPrincipal : ISeqPrincipal
{
    public string? Id => "principal-public";
    public string? OnBehalfOfUserId => null;

    public override string ToString()
    {
        return nameof(DefaultPublicPrincipal);
    }
}
