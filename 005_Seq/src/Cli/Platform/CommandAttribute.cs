/*
 * Marks a class as a CLI command and carries the name, optional subcommand and help text that the
 * host uses to find and list it.
 */
using System;

namespace Seq.Cli.Platform;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
class CommandAttribute : Attribute, ICommandMetadata
{
    public CommandAttribute(string name, string helpText)
    {
        Name = name;
        HelpText = helpText;
    }

    public CommandAttribute(string name, string subCommand, string helpText)
        : this(name, helpText)
    {
        SubCommand = subCommand;
    }

    public string Name { get; }
    public string? SubCommand { get; }
    public string HelpText { get; }
    public FeatureVisibility Visibility { get; set; } = FeatureVisibility.Visible;
    public string? Platform { get; set; }
    public string? Example { get; set; }

    /// <summary>
    /// IsHidden is a boolean view of Visibility; setting it to false makes the command Visible,
    /// whatever level it had before.
    /// </summary>
    public bool IsHidden
    {
        get => Visibility == FeatureVisibility.Hidden;
        set => Visibility = value ? FeatureVisibility.Hidden : FeatureVisibility.Visible;
    }
}
