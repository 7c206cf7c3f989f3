/*
 * Looks up NuGet packages by id and semantic version, finds the latest version, and opens a
 * package's content stream; both lookups may return null.
 */
using System.IO;
using System.Threading.Tasks;
using Seq.Util.SemVer;

namespace Seq.Features.Installation.Nuget;

public interface IPackageRepository
{
    Task<Package?> FindPackageAsync(string packageId, SemanticVersion version);
    Task<SemanticVersion?> FindLatestVersionAsync(string packageId);
    Task<Stream> GetContentAsync(Package package);
}
