/*
 * Holds the latest version as a single settable string property.
 */
namespace Seq.Server.Features.Updates
{
    class UpdateInfo
    {
        public string LatestVersion { get; set; }
    }
}
