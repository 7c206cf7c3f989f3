/*
 * Declares a container that can attempt to dispose of itself.
 */
namespace Seq.Server.Web.Host;

interface IApplicationContainer
{
    void TryDispose();
}
