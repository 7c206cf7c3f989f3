/*
 * Writes the Flare scalar function reference into a Markdown file in the given directory, naming
 * the file with the program version and letting FlareDocumentation produce the content.
 */
namespace Seq.Documentation.Flare;

using System;
using System.IO;
using System.Text;
using Seq.Engine.Documentation;

class FlareDocumentationGenerator : IDocumentationGenerator
{
    public void Generate(string outputPath)
    {
        if (outputPath == null) throw new ArgumentNullException(nameof(outputPath));

        var path = Path.Combine(outputPath, "Flare-Scalar-Functions-" + Program.Version + ".md");
        using var stream = File.Create(path);
        // Passing false to UTF8Encoding leaves out the byte-order mark, so the file begins
        // directly with the Markdown text.
        using var syntaxFile = new StreamWriter(stream, new UTF8Encoding(false));
        FlareDocumentation.GenerateScalarFunctionReference(syntaxFile);
    }
}
