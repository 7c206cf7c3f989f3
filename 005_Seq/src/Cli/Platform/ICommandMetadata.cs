/*
 * Name and help text describing a command.
 */
namespace Seq.Cli.Platform;

interface ICommandMetadata
{
    string Name { get; }

    string HelpText { get; }
}
