namespace Seq.Util.Runtime;

/// <summary>
/// Facts about the process that the program runs in.
/// </summary>
static class ExecutionEnvironment
{
    /// <summary>
    /// Whether the process has a console to write to, as it does when run from the command line
    /// rather than as a service.
    /// </summary>
    public static bool SupportsStandardIO => Environment.UserInteractive;
}
