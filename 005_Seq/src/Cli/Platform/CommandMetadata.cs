namespace Seq.Cli.Platform;

/// <summary>
/// The <see cref="CommandAttribute"/> of a command, as the container hands it on.
/// </summary>
class CommandMetadata : ICommandMetadata
{
    public string Name { get; set; } = "";
    public string? SubCommand { get; set; }
    public string HelpText { get; set; } = "";
    public FeatureVisibility Visibility { get; set; } = FeatureVisibility.Visible;
    public string? Platform { get; set; }
    public string? Example { get; set; }
}
