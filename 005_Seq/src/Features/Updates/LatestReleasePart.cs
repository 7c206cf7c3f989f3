/*
 * Holds the latest release version read from the update service's JSON reply, which UpdateChecker
 * deserializes into this type.
 */
namespace Seq.Features.Updates;

class LatestReleasePart
{
    public string? LatestRelease { get; set; }
}
