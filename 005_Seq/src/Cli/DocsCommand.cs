/*
 * Writes documentation pages by passing one output folder to every injected generator in turn. The
 * folder comes from `-o`/`--output` and is created first. An error from any generator ends the
 * loop, prints the message and returns 1, and pages already written by earlier generators stay on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Seq.Cli.Platform;
using Seq.Documentation;

namespace Seq.Cli;

/// <summary>
/// Hidden from help; each documentation generator writes its page into the output folder.
/// </summary>
[Command("docs", "Write the documentation pages into a folder", IsHidden = true)]
class DocsCommand : Command
{
    readonly IEnumerable<IDocumentationGenerator> _generators;
    string? _outputPath;

    public DocsCommand(IEnumerable<IDocumentationGenerator> generators)
    {
        _generators = generators;
        Options.Add("o=|output=", "The folder into which the pages are written", v => _outputPath = v);
    }

    protected override int Run(TextWriter cout)
    {
        try
        {
            if (string.IsNullOrEmpty(_outputPath))
                throw new ArgumentException("An output folder is required.");

            // CreateDirectory also succeeds when the folder already exists, so a rerun can write
            // into the same folder.
            Directory.CreateDirectory(_outputPath);
            foreach (var generator in _generators)
                generator.Generate(_outputPath);

            return 0;
        }
        catch (Exception ex)
        {
            cout.WriteLine("Could not write the documentation: " + ex.Message);
            return 1;
        }
    }
}
