/*
 * Installs an app package from a NuGet feed by id and version, or updates an installed app,
 * returning the resulting HostedApp.
 */
using System.Threading.Tasks;
using Seq.Data.Apps;

namespace Seq.Features.Installation;

interface IAppPackageInstaller
{
    Task<HostedApp> InstallPackageAsync(string nuGetFeedId, string packageId, string version);
    Task<HostedApp> UpdatePackageAsync(string hostedAppId, string version, bool force);
}
