/*
 * Represents server work that Execute runs synchronously, given a cancellation token.
 */
using System.Threading;

namespace Seq.Tasks;

interface IServerTask
{
    void Execute(CancellationToken cancel);
}
