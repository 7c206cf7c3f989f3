/*
 * Holds the latest release string; null until something sets it.
 */
namespace Seq.Server.Features.Updates;

class LatestReleasePart
{
    public string? LatestRelease { get; set; }
}
