/*
 * The name and help text that describe a command-line command.
 */
namespace Seq.Server.Cli.Platform
{
    interface ICommandMetadata
    {
        string Name { get; }
        string HelpText { get; }
    }
}
