/*
 * Runs the docs command into a temporary output directory and checks that each of six pages was
 * written exactly once, found by its name prefix, and that each mentions one expected entry in
 * backticks.
 */
namespace Seq.Tests.Cli;

public class DocsCommandTests : IDisposable
{
    readonly string _output = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));

    [Fact]
    public void EachGeneratorWritesItsPage()
    {
        Assert.Equal(0, SeqCli.Run("docs", "-o", _output).ExitCode);

        foreach (var (page, listed) in new[]
                 {
                     ("Seq-Server-CLI", "`config set`"),
                     ("Seq-API", "`api/events/{id}`"),
                     ("Seq-Server-Config", "`api.listenUris`"),
                     ("Seq-Audit-Events", "`Alert/Create`"),
                     ("Seq-Scalar-Functions", "`Coalesce(arg0, arg1, ...)`"),
                     ("Seq-Internal-Metrics", "`seq.ingestion.arrived_events`")
                 })
            Assert.Contains(listed, File.ReadAllText(Assert.Single(Directory.GetFiles(_output, page + "-*.md"))));
    }

    public void Dispose()
    {
        if (Directory.Exists(_output))
            Directory.Delete(_output, true);
    }
}
