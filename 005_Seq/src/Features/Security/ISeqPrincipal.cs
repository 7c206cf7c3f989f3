/*
 * Identifies the acting principal by id, with an optional id of a user it acts on behalf of.
 */
namespace Seq.Features.Security;

interface ISeqPrincipal
{
    string Id { get; }
    string? OnBehalfOfUserId { get; }
}
