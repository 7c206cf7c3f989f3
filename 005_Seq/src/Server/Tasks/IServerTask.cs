/*
 * Declares a server task that runs synchronously given a cancellation token.
 */
namespace Seq.Server.Tasks;

interface IServerTask
{
    void Execute(CancellationToken cancel);
}
