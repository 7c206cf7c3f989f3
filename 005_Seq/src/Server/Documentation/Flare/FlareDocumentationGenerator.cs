/*
 * Creates a versioned Markdown file in the given folder and lets FlareDocumentation write the
 * scalar function reference into it through a BOM-less UTF-8 writer.
 */
using System;
using System.IO;
using System.Text;
using Seq.Engine.Documentation;

namespace Seq.Server.Documentation.Flare;

class FlareDocumentationGenerator : IDocumentationGenerator
{
    public void Generate(string outputPath)
    {
        if (outputPath == null) throw new ArgumentNullException(nameof(outputPath));

        var docsPath = Path.Combine(outputPath, "Flare-Scalar-Functions-" + Program.Version + ".md");
        
        using (var stream = File.Create(docsPath))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            // The writer is disposed when the block ends, which flushes the generated text to the
            // file.
            FlareDocumentation.GenerateScalarFunctionReference(writer);
        }
    }
}
