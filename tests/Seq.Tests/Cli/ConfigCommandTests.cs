/*
 * Drives the config, config get and set, and show-key commands against a per-test storage
 * directory, which Dispose deletes. Each test first runs config create so that Seq.json exists,
 * except the one that checks a missing file is reported.
 */
namespace Seq.Tests.Cli;

public class ConfigCommandTests : IDisposable
{
    readonly string _storage = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));

    [Fact]
    public void ASetValueIsReadBack()
    {
        Assert.Equal(0, SeqCli.Run("config", "create", "--storage", _storage).ExitCode);
        Assert.Equal(0, SeqCli.Run("config", "set", "-k", "api.listenUris", "-v", "http://localhost:5400", "--storage", _storage).ExitCode);

        var (exitCode, output) = SeqCli.Run("config", "get", "-k", "api.listenUris", "--storage", _storage, "--nologo");
        Assert.Equal(0, exitCode);
        Assert.Equal("http://localhost:5400", output.Trim());

        // Running config with no subcommand prints settings as key=value lines, so the value
        // written by set must appear there too.
        Assert.Contains("api.listenUris=http://localhost:5400", SeqCli.Run("config", "--storage", _storage).Output);
    }

    [Fact]
    public void AnUnknownKeyIsRefusedAndTheFileKept()
    {
        SeqCli.Run("config", "create", "--storage", _storage);
        // The raw file text is captured so the test can show that the refused set leaves
        // Seq.json's text unchanged.
        var before = File.ReadAllText(Path.Combine(_storage, "Seq.json"));

        Assert.NotEqual(0, SeqCli.Run("config", "set", "-k", "api.noSuchField", "-v", "1", "--storage", _storage).ExitCode);
        Assert.Equal(before, File.ReadAllText(Path.Combine(_storage, "Seq.json")));
    }

    [Fact]
    public void AMissingConfigFileIsReported()
    {
        var (exitCode, output) = SeqCli.Run("show-key", "--storage", _storage);
        Assert.Equal(1, exitCode);
        Assert.Contains("No configuration file could be found", output);
    }

    [Fact]
    public void ShowKeyPrintsTheConfiguredKey()
    {
        SeqCli.Run("config", "create", "--storage", _storage);
        // The configured key is read back through config get, so show-key can be compared with it
        // without parsing Seq.json.
        var key = SeqCli.Run("config", "get", "-k", "storage.secretKey", "--storage", _storage).Output.Trim();

        var (exitCode, output) = SeqCli.Run("show-key", "--storage", _storage);
        Assert.Equal(0, exitCode);
        Assert.Equal(key, output.Trim());
        // With --generate no storage is given; the printed key is base64 text that decodes to 32
        // bytes.
        Assert.Equal(32, Convert.FromBase64String(SeqCli.Run("show-key", "--generate").Output.Trim()).Length);
    }

    public void Dispose()
    {
        if (Directory.Exists(_storage))
            Directory.Delete(_storage, true);
    }
}
