/*
 * Dispatches the process arguments to one registered command. Commands arrive lazily with their
 * metadata, so a command object is built only when it is run or its help is shown. Matching tries
 * the first two words as name and subcommand, then the first word alone, and the matched words are
 * removed before the rest goes to the command's Invoke. No arguments, or `help` alone, lists the
 * visible commands; `help` followed by a command prints that command's usage and options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac.Features.Metadata;

namespace Seq.Cli.Platform;

class CommandLineHost
{
    readonly List<Meta<Lazy<Command>, CommandMetadata>> _availableCommands;

    public CommandLineHost(IEnumerable<Meta<Lazy<Command>, CommandMetadata>> availableCommands)
    {
        _availableCommands = availableCommands.ToList();
    }

    public int Run(string[] args, TextWriter cout)
    {
        // No banner is printed, so `--nologo`, which every caller may pass, asks for nothing.
        args = args.Where(a => a != "--nologo").ToArray();

        // `&&` binds tighter than `||`, so this reads as: no arguments, or exactly the single word
        // `help`.
        if (args.Length == 0 || args[0] == "help" && args.Length == 1)
        {
            PrintCommands(cout);
            return 0;
        }

        if (args[0] == "help")
        {
            // The `help` word is skipped and the rest is matched like a normal invocation, so
            // `help config get` finds the `config get` command.
            var (helpCommand, _) = Find(args.Skip(1).ToArray());
            if (helpCommand == null)
                return Unrecognised(args[1], cout);

            PrintHelp(helpCommand, cout);
            return 0;
        }

        var (command, rest) = Find(args);
        if (command == null)
            return Unrecognised(args[0], cout);

        return command.Value.Value.Invoke(rest, cout);
    }

    (Meta<Lazy<Command>, CommandMetadata>?, string[]) Find(string[] args)
    {
        if (args.Length > 1)
        {
            // SingleOrDefault throws if two registered commands share the same name and
            // subcommand.
            var sub = _availableCommands.SingleOrDefault(c => c.Metadata.Name == args[0] && c.Metadata.SubCommand == args[1]);
            if (sub != null)
                return (sub, args.Skip(2).ToArray());
        }

        // For `config foo`, no subcommand matches, so this looks for a command named `config` with
        // no subcommand and passes `foo` on as an argument; if there is none, the caller reports
        // `config` as unrecognised.
        var command = _availableCommands.SingleOrDefault(c => c.Metadata.Name == args[0] && c.Metadata.SubCommand == null);
        return (command, args.Skip(1).ToArray());
    }

    static int Unrecognised(string name, TextWriter cout)
    {
        cout.WriteLine($"Unrecognized command `{name}`; type `seq help` for a list of commands.");
        return 1;
    }

    void PrintCommands(TextWriter cout)
    {
        cout.WriteLine("Usage: seq <command> [<args>]");
        cout.WriteLine();
        cout.WriteLine("Available commands are:");
        foreach (var command in _availableCommands
                     .Where(c => c.Metadata.Visibility != FeatureVisibility.Hidden)
                     .OrderBy(c => c.Metadata.Name).ThenBy(c => c.Metadata.SubCommand))
        {
            // The invocation is padded to a 22-character column; a longer one pushes its help text
            // to the right rather than wrapping.
            cout.WriteLine($"  {Invocation(command.Metadata),-22}{command.Metadata.HelpText}");
        }

        cout.WriteLine();
        cout.WriteLine("Type `seq help <command>` for detailed help.");
    }

    static void PrintHelp(Meta<Lazy<Command>, CommandMetadata> command, TextWriter cout)
    {
        cout.WriteLine($"Usage: seq {Invocation(command.Metadata)} [<args>]");
        cout.WriteLine();
        cout.WriteLine(command.Metadata.HelpText);
        var options = command.Value.Value.Options;
        if (options.Count != 0)
        {
            cout.WriteLine();
            cout.WriteLine("Arguments:");
            options.WriteOptionDescriptions(cout);
        }
    }

    static string Invocation(CommandMetadata metadata)
    {
        return metadata.SubCommand == null ? metadata.Name : $"{metadata.Name} {metadata.SubCommand}";
    }
}
