/*
 * Writes a Markdown reference of the server command line to a versioned file. The constructor
 * keeps only visible and preview commands, sorted by name and subcommand. Generate writes a
 * summary table that links each invocation to its section, then one section per command with its
 * help text, platform note, example and option table. Options come from the command instances
 * themselves, which are created lazily only when their section is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autofac.Features.Metadata;
using Seq.Server.Cli.Platform;

namespace Seq.Server.Documentation.Cli
{
    class CliDocumentationGenerator : IDocumentationGenerator
    {
        /// <summary>
        /// Filtered and sorted once here, then read by both the summary table and the per-command
        /// sections.
        /// </summary>
        readonly List<Meta<Lazy<Command>, CommandMetadata>> _availableCommands;

        public CliDocumentationGenerator(IEnumerable<Meta<Lazy<Command>, CommandMetadata>> availableCommands)
        {
            // Keeps a command if its visibility has the Visible or Preview flag set; hidden
            // commands never appear.
            _availableCommands = availableCommands
                .Where(c => (c.Metadata.Visibility & (FeatureVisibility.Visible | FeatureVisibility.Preview)) != 0)
                .OrderBy(c => c.Metadata.Name)
                .ThenBy(c => c.Metadata.SubCommand)
                .ToList();
        }

        public void Generate(string outputPath)
        {
            if (outputPath == null) throw new ArgumentNullException(nameof(outputPath));

            // Same naming scheme as the API reference, for example "Seq-Server-CLI-1.2.3.md".
            var outputFile = Path.Combine(outputPath, "Seq-Server-CLI-" + Program.Version + ".md");
            using (var stream = File.Create(outputFile))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Heading(1, "Seq Server Command-Line");
                writer.Paragraph(w =>
                {
                    w.Bold("Seq version:");
                    w.Text(Program.Version);
                });
                writer.Paragraph(w =>
                {
                    w.Bold("Generated:");
                    w.Text(DateTime.UtcNow.ToString("o"));
                });

                writer.Heading(2, "Usage");
                writer.Paragraph("Syntax:");
                writer.CodeBlock("seq <command> [<args>]");
                writer.Paragraph("Available commands are:");

                writer.BeginTable("Command", "Description");
                foreach (var g in _availableCommands.GroupBy(cmd => cmd.Metadata.Name).OrderBy(c => c.Key))
                {
                    // Example: a lone command "config" with subcommand "set" shows as "config set"
                    // and links to "#config-set". Without a subcommand, it shows and links as
                    // plain "config".
                    if (g.Count() == 1)
                    {
                        var single = g.Single();
                        var invocation = single.Metadata.SubCommand == null ? g.Key : g.Key + " " + single.Metadata.SubCommand;
                        var sectionId = single.Metadata.SubCommand == null ? single.Metadata.Name : g.Key + "-" + single.Metadata.SubCommand;

                        writer.TableRow(
                            w => w.Anchor(a => a.Code(invocation), "#" + sectionId),
                            w =>
                            {
                                w.Text(single.Metadata.HelpText + " ");
                                if (single.Metadata.Visibility == FeatureVisibility.Preview)
                                    w.Bold("(preview)");
                            });
                    }
                    else
                    {
                        // Commands that share a name get one row per subcommand, in subcommand
                        // order.
                        foreach (var sub in g.OrderBy(s => s.Metadata.SubCommand))
                        {
                            var invocation = g.Key + " " + sub.Metadata.SubCommand;
                            var sectionId = g.Key + "-" + sub.Metadata.SubCommand;

                            writer.TableRow(
                                w => w.Anchor(a => a.Code(invocation), "#" + sectionId),
                                w =>
                                {
                                    w.Text(sub.Metadata.HelpText + " ");
                                    if (sub.Metadata.Visibility == FeatureVisibility.Preview)
                                        w.Bold("(preview)");
                                });
                        }
                    }
                }
                writer.EndTable();

                // Follows the table, pointing readers to the built-in help for more detail.
                writer.Paragraph("Type `seq help <command>` for detailed help.");

                writer.Heading(2, "Commands");
                // Sections follow the constructor's order by name, then subcommand.
                foreach (var cmd in _availableCommands)
                {
                    var heading = cmd.Metadata.SubCommand != null ? cmd.Metadata.Name + " " + cmd.Metadata.SubCommand : cmd.Metadata.Name;
                    writer.Heading(3, w => w.Code(heading));
                    writer.Paragraph(w =>
                    {
                        // The help text gets a full stop appended here, while in the summary table
                        // it only gets a trailing space.
                        w.Text(cmd.Metadata.HelpText + ". ");
                        if (cmd.Metadata.Platform != null)
                            w.Bold(cmd.Metadata.Platform + " only.");
                    });
                    if (cmd.Metadata.Example != null)
                    {
                        writer.Paragraph("Example:");
                        // The example is stored without the program name, so "seq " is prefixed.
                        writer.CodeBlock("seq " + cmd.Metadata.Example);
                    }
                    // Reading Value on the lazy wrapper creates the command instance, only to read
                    // its options.
                    var options = cmd.Value.Value.Options;
                    if (options.Count != 0)
                    {
                        writer.BeginTable("Option", "Description");
                        // Options are sorted by prototype, and hidden ones are skipped row by row.
                        foreach (var opt in options.OrderBy(opt => opt.Prototype))
                        {
                            if (opt.Visibility == FeatureVisibility.Hidden)
                                continue;

                            // A fresh counter is passed for each row, and its value is not used
                            // afterwards.
                            var unused = 0;
                            writer.TableRow(w =>
                            {
                                options.WriteOptionPrototype(w, opt, ref unused, true);
                            }, w =>
                            {
                                w.Text(opt.Description + " ");
                                if (opt.Visibility == FeatureVisibility.Preview)
                                    w.Bold("(preview)");
                            });
                        }
                        writer.EndTable();
                    }
                }
            }
        }
    }
}
