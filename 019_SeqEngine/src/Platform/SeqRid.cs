/*
 * Holds the runtime identifier as a compile-time constant, fixed rather than detected at run time.
 */
namespace Seq.Engine.Platform;

public static class SeqRid
{
    public const string Current = "win81-x64";
}
