/*
 * Asynchronously produces a client assertion for a given OIDC token endpoint, possibly null, and
 * honours cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Seq.Features.Users.OpenIdConnect.ClientAssertions;

interface IClientAssertionProvider
{
    Task<string?> GetClientAssertionAsync(string tokenEndpoint, CancellationToken cancellationToken);
}
