/*
 * Tests two metastore commands against a storage directory made with config create. The dump test
 * writes a document straight into the native store file under the layout's documents path. It then
 * runs dump from a separate working directory and expects one JSON file named after the document
 * id. The to-mssql test saves a connection string into the secret store, encrypted with the secret
 * key read from the config file, and expects the command to refuse with exit code 1 because one is
 * already set.
 */
using Seq.Cli.Features;
using Seq.Config;
using Seq.Config.Secrets;
using Seq.Features.Encryption;
using Seq.Metastore.Documents;
using Seq.Metastore.Native;

namespace Seq.Tests.Cli;

public class MetastoreCommandTests : IDisposable
{
    /// <summary>
    /// A minimal identifiable document, used only to give the dump one entry.
    /// </summary>
    public class Note : IIdentifiable
    {
        public string? Id { get; set; }
        public string? Text { get; set; }
    }

    readonly string _storage = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));
    readonly string _output = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));

    [Fact]
    public void DumpWritesEachStoredDocumentToItsOwnFile()
    {
        Assert.Equal(0, SeqCli.Run("config", "create", "--storage", _storage).ExitCode);
        var documentsPath = new StorageLayout(_storage).DocumentsPath;
        Directory.CreateDirectory(documentsPath);
        using (var store = new NativeDocumentStore(Path.Combine(documentsPath, "metastore.flare")))
        using (var session = store.BeginSession())
            session.Store(new Note { Id = "note-1", Text = "kept" });

        Directory.CreateDirectory(_output);
        // RunIn sets the process working directory to _output, and the test looks for the dumped
        // files under that directory, searching recursively.
        Assert.Equal(0, SeqCli.RunIn(_output, "metastore", "dump", "--storage", _storage).ExitCode);

        var file = Assert.Single(Directory.GetFiles(_output, "*.json", SearchOption.AllDirectories));
        Assert.Equal("note-1.json", Path.GetFileName(file));
        Assert.Contains("kept", File.ReadAllText(file));
    }

    [Fact]
    public void ToMSSqlSeesTheConnectionStringUnderTheSecretNameItSaves()
    {
        Assert.Equal(0, SeqCli.Run("config", "create", "--storage", _storage).ExitCode);
        var layout = new StorageLayout(_storage);
        new SecretStore(layout.SecretsPath, new SecretKeyEncryption(SeqConfig.Read(layout.ConfigFilePath).Storage.SecretKeyBytes))
            .SetSecret("metastore.msSql.connectionString", "Server=seq-tests;Database=seq");

        var (exitCode, output) = SeqCli.Run("metastore", "to-mssql", "--storage", _storage);

        Assert.Equal(1, exitCode);
        Assert.Contains("A connection string is already configured", output);
    }

    public void Dispose()
    {
        foreach (var path in new[] { _storage, _output })
            if (Directory.Exists(path))
                Directory.Delete(path, true);
    }
}
