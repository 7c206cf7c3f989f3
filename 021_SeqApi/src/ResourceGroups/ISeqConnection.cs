/*
 * Defines a connection contract for loading a resource group by name and exposing an API client.
 */
using System.Threading;
using System.Threading.Tasks;
using Seq.Api.Client;
using Seq.Api.Model;

namespace Seq.Api.ResourceGroups
{
    interface ISeqConnection
    {
        /// <summary>
        /// The token defaults to CancellationToken.None, so callers may omit it.
        /// </summary>
        Task<ResourceGroup> LoadResourceGroupAsync(string name, CancellationToken cancellationToken = default(CancellationToken));
        SeqApiClient Client { get; }
    }
}
