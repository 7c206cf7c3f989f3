/*
 * Base for setup scripts that keeps the output and error writers and runs seq commands or other
 * processes. Each run echoes a "> " prefixed command line, optionally a masked version, streams
 * the process's lines to the writers, ends with a blank line and returns the exit code.
 */
using System;
using Seq.Administration.Util;

namespace Seq.Administration.Scripting;

class SetupScript
{
    readonly Action<string> _writeOutput, _writeError;

    protected SetupScript(Action<string> writeOutput, Action<string> writeError)
    {
        _writeOutput = writeOutput ?? throw new ArgumentNullException(nameof(writeOutput));
        _writeError = writeError ?? throw new ArgumentNullException(nameof(writeError));
    }

    protected void WriteOutput(string line)
    {
        _writeOutput(line);
    }

    protected void WriteComment(string comment)
    {
        WriteOutput("> # " + comment);
    }

    protected void WriteError(string line)
    {
        _writeError(line);
    }

    /// <summary>
    /// masked changes only the echoed text; the unmasked command is what actually runs.
    /// </summary>
    protected int RunCommand(string command, string? masked = null)
    {
        WriteOutput(@"> seq " + (masked ?? command));
        var exit = SeqExeUtility.Run(command, WriteOutput, WriteError);
        WriteOutput("");
        return exit;
    }

    protected int RunProcess(string executable, string args, string? masked = null, bool redirectStderrToStdout = false)
    {
        WriteOutput(@"> " + (masked ?? executable + " " + args));
        // redirectStderrToStdout sends stderr lines to the output writer, so expected failures are
        // not reported as errors.
        var exit = CaptiveProcess.Run(executable, args, _writeOutput, redirectStderrToStdout ? _writeOutput : _writeError);
        WriteOutput("");
        return exit;
    }

    /// <summary>
    /// Echoes the command unmasked, so commands carrying secrets go through RunCommand with a
    /// masked text instead.
    /// </summary>
    protected bool TryRunCommand(string command, out int exit)
    {
        exit = RunCommand(command);
        return exit == 0;
    }
}
