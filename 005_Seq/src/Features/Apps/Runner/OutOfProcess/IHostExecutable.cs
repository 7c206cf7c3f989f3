/*
 * Returns an executable path and arguments, with optional extra arguments.
 */
namespace Seq.Features.Apps.Runner.OutOfProcess;

public interface IHostExecutable
{
    (string ExecutablePath, string ExecutableArgs) GetPathAndArgs(string? appendArgs = null);
}
