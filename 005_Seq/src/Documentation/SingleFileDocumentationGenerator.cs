using System.IO;
using System.Text;
using Seq.Engine.Documentation;

namespace Seq.Documentation;

/// <summary>
/// Writes one Markdown page, named after the document and the program's version, into the output
/// folder.
/// </summary>
abstract class SingleFileDocumentationGenerator(string documentName) : IDocumentationGenerator
{
    public void Generate(string outputPath)
    {
        var filename = Path.Combine(outputPath, $"{documentName}-{Program.Version}.md");

        using var stream = File.Create(filename);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));

        Generate(new MarkdownWriter(writer));
    }

    public abstract void Generate(MarkdownWriter doc);
}
