/*
 * Runs the built executable with no arguments, with help, with an unknown command, with an unknown
 * option, with a malformed listen address and with a service command, then checks the exit codes
 * and fragments of the combined stdout and stderr text. Only the malformed-listen case pins the
 * exit code to exactly 1; the others only require it to be non-zero.
 */
namespace Seq.Tests.Cli;

public class CommandLineHostTests
{
    [Fact]
    public void NoArgumentsListsTheCommands()
    {
        var (exitCode, output) = SeqCli.Run();
        Assert.Equal(0, exitCode);
        Assert.Contains("version", output);
    }

    [Fact]
    public void HelpDescribesOneCommand()
    {
        var (exitCode, output) = SeqCli.Run("help", "version");
        Assert.Equal(0, exitCode);
        Assert.Contains("Usage: seq version", output);
    }

    [Fact]
    public void AnUnknownCommandIsRefused()
    {
        var (exitCode, output) = SeqCli.Run("no-such-command");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("Unrecognized command", output);
    }

    [Fact]
    public void AnUnknownOptionIsRefused()
    {
        var (exitCode, output) = SeqCli.Run("version", "--no-such-option");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("--no-such-option", output);
    }

    [Fact]
    public void AMalformedListenUriIsRefused()
    {
        var (exitCode, output) = SeqCli.Run("config", "create", "--listen=not a uri");
        Assert.Equal(1, exitCode);
        // The quoted address in the message ends in a slash that the argument did not have, so the
        // check depends on that form of the value.
        Assert.Contains("Listening address 'not a uri/' is not a well-formed URI", output);
    }

    [Fact]
    public void ServiceCommandsSayThePlatformHasNoServiceManager()
    {
        var (exitCode, output) = SeqCli.Run("service", "install", "--nologo");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("no service manager", output);
    }
}
