/*
 * Produces the Markdown reference for the server command line from Autofac-registered commands and
 * their metadata. The constructor keeps only visible or preview commands, sorted by name and then
 * subcommand. Generate writes usage text for Windows and Docker inside platform-tagged ::: blocks,
 * then a summary table linking to each command, then one section per command with its help,
 * example and options table. Building an options table resolves that lazy command instance.
 */
using System;
using System.IO;
using Autofac.Features.Metadata;
using System.Linq;
using Seq.Cli.Platform;
using System.Collections.Generic;
using Seq.Engine.Documentation;

namespace Seq.Documentation.Cli
{
    class CliDocumentationGenerator : SingleFileDocumentationGenerator
    {
        readonly List<Meta<Lazy<Command>, CommandMetadata>> _availableCommands;

        public CliDocumentationGenerator(IEnumerable<Meta<Lazy<Command>, CommandMetadata>> availableCommands) : base("Seq-Server-CLI")
        {
            // A command is kept if its visibility shares a flag with Visible or Preview. This
            // sorted list also fixes the order of the per-command sections.
            _availableCommands = availableCommands.Where(c => 
                    (c.Metadata.Visibility & (FeatureVisibility.Visible | FeatureVisibility.Preview)) != 0)
                .OrderBy(c => c.Metadata.Name)
                .ThenBy(c => c.Metadata.SubCommand).ToList();
        }

        public override void Generate(MarkdownWriter doc)
        {
            doc.Heading(2, "Usage");

            doc.Text(":::{.platform-windows}\n");

            doc.Paragraph("Syntax:");
            doc.CodeBlock("seq <command> [<args>]");

            doc.Text(":::\n");

            doc.Text(":::{.platform-docker}\n");

            doc.Paragraph("The Seq server command line can be accessed by [passing command arguments to the Docker run command](docs:docker-deployment-overview#running-other-seq-commands-in-a-docker-container). ");
            doc.Paragraph("Within the container (or using [init scripts](docs:init-scripts)) the Seq server executable is called `seqsvr`.");

            doc.Paragraph("Syntax:");
            doc.CodeBlock("seqsvr <command> [<args>]");

            doc.Text(":::\n");

            doc.Paragraph("Available commands are:");
            
            doc.BeginTable("Command", "Description");

            // Commands that share a name are grouped, so a name with several subcommands yields
            // one row per subcommand.
            var commandGroups = _availableCommands.GroupBy(cmd => cmd.Metadata.Name).OrderBy(c => c.Key);

            foreach (var a in commandGroups)
            {
                if (a.Count() == 1)
                {
                    var single = a.Single();
                    // A lone command without a subcommand is linked by its bare name. With a
                    // subcommand it becomes "name sub", linked as "#name-sub".
                    var invocation = single.Metadata.SubCommand == null
                        ? a.Key
                        : $"{a.Key} {single.Metadata.SubCommand}";
                    var sectionId = single.Metadata.SubCommand == null
                        ? single.Metadata.Name
                        : $"{a.Key}-{single.Metadata.SubCommand}";

                    doc.TableRow(() => doc.Anchor(() => doc.Code(invocation), "#" + sectionId),
                        () =>
                        {
                            // Preview commands get a bold marker after the help text.
                            doc.Text(single.Metadata.HelpText + " ");
                            if (single.Metadata.Visibility == FeatureVisibility.Preview)
                                doc.Bold("(preview)");
                        });
                }
                else
                {
                    // Example: a name "x" with subcommands "a" and "b" gives rows "x a" and "x b",
                    // linked to "#x-a" and "#x-b".
                    foreach (var sub in a.OrderBy(s => s.Metadata.SubCommand))
                    {
                        var invocation = $"{a.Key} {sub.Metadata.SubCommand}";
                        var sectionId = $"{a.Key}-{sub.Metadata.SubCommand}";

                        doc.TableRow(() => doc.Anchor(() => doc.Code(invocation), "#" + sectionId),
                        () =>
                        {
                            doc.Text(sub.Metadata.HelpText + " ");
                            if (sub.Metadata.Visibility == FeatureVisibility.Preview)
                                doc.Bold("(preview)");
                        });
                    }
                }
            }

            doc.EndTable();

            doc.Text(":::{.platform-windows}\n");

            doc.Paragraph("Type `seq help <command>` for detailed help.");

            doc.Text(":::\n");

            doc.Text(":::{.platform-docker}\n");

            doc.Paragraph("Type `seqsvr help <command>` for detailed help.");

            doc.Text(":::\n");

            doc.Heading(2, "Commands");

            foreach (var cmd in _availableCommands)
            {
                var heading = cmd.Metadata.SubCommand == null ?
                    cmd.Metadata.Name :
                    $"{cmd.Metadata.Name} {cmd.Metadata.SubCommand}";

                doc.Heading(3, () => doc.Code(heading));

                doc.Paragraph(() =>
                {
                    // The help text gets a trailing period here, and a platform restriction, when
                    // set, is appended in bold.
                    doc.Text($"{cmd.Metadata.HelpText}. ");
                    if (cmd.Metadata.Platform != null)
                        doc.Bold($"{cmd.Metadata.Platform} only.");
                });

                if (cmd.Metadata.Example != null)
                {
                    doc.Paragraph("Example:");
                    // The example is shown with the seq executable name prefixed.
                    doc.CodeBlock($"seq {cmd.Metadata.Example}");
                }

                // Reading Value on the Lazy creates the command instance, which is needed to get
                // its option set.
                var opts = cmd.Value.Value.Options;
                if (opts.Count != 0)
                {
                    doc.BeginTable("Option", "Description");

                    foreach (var opt in opts.OrderBy(opt => opt.Prototype))
                    {
                        // Hidden options are left out of the table.
                        if (opt.Visibility != FeatureVisibility.Hidden)
                        {
                            // A fresh counter starting at zero is passed by reference to
                            // WriteOptionPrototype for each row.
                            var ll = 0;
                            doc.TableRow(() =>
                            {
                                // The option prototype is rendered into a StringWriter so that its
                                // text can go into the table cell.
                                StringWriter w = new StringWriter();
                                opts.WriteOptionPrototype(w, opt, ref ll, true);
                                doc.Text(w.ToString());
                            }, () =>
                            {
                                doc.Text($"{opt.Description} ");
                                if (opt.Visibility == FeatureVisibility.Preview)
                                    doc.Bold("(preview)");
                            });
                        }
                    }

                    doc.EndTable();
                }
            }
        }
    }
}
