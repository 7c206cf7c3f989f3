/*
 * Records an installed app: its name, description, how it is run, the capabilities and settings it
 * declares, and the package it came from. The main constructor requires exactly one of an
 * executable or a main reactor type name, and IsSelfHosting tells them apart by checking
 * Executable. The persistence constructor initializes only Capabilities, leaving AvailableSettings
 * to deserialization.
 */
namespace Seq.Server.Data.Apps;

public class HostedApp : Document
{
    string? _name;

    /// <summary>
    /// For persistence only!
    /// </summary>
    [Obsolete("Persistence constructor")]
    public HostedApp()
    {
        Capabilities = new List<string>();
    }

    public HostedApp(string name, string? executable, string? mainReactorTypeName)
    {
        // Whitespace counts as blank, so both blank or both set throws; for example executable "x"
        // with a null reactor name passes, and "x" with "R" throws.
        if ((string.IsNullOrWhiteSpace(executable) && string.IsNullOrWhiteSpace(mainReactorTypeName)) ||
            !string.IsNullOrWhiteSpace(executable) && !string.IsNullOrWhiteSpace(mainReactorTypeName))
            throw new ArgumentException("Either an entry point or main reactor type must be specified.");

        Name = name;
        MainReactorTypeName = mainReactorTypeName;
        Executable = executable;
        AvailableSettings = new List<AppSetting>();
        Capabilities = new List<string>();
    }

    /// <summary>
    /// Tests Executable only against null, not for blank text.
    /// </summary>
    public bool IsSelfHosting => Executable != null;

    public string? Name
    {
        get
        {
            return _name;
        }
        set
        {
            // The getter can return null on a persisted instance, but the setter never accepts a
            // blank name.
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("An app name is required.");
            _name = value;
        }
    }

    public string? Description { get; set; }

    public string? Executable { get; set; }

    public string? Arguments { get; set; }

    public List<string> Capabilities { get; set; } = null!;

    public string? MainReactorTypeName { get; set; }

    public List<AppSetting> AvailableSettings { get; set; } = null!;

    public bool AllowReprocessing { get; set; }

    public AppPackage? Package { get; set; }
}
