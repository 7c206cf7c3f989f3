/*
 * Fixes the .NET runtime identifier for this build as Windows x64.
 */
namespace Seq.Util.Platform;

public static class SeqRid
{
    public const string Current = "win-x64";
}
