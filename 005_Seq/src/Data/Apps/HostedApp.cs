using System;
using System.Collections.Generic;
using Seq.Metastore;

namespace Seq.Data.Apps;

public class HostedApp : Document
{
    string name;

    /// <summary>
    /// Capabilities starts empty, but AvailableSettings stays null unless a stored value is
    /// assigned.
    /// </summary>
    [Obsolete("Persistence constructor")]
    public HostedApp()
    {
        Capabilities = [];
    }

    public HostedApp(string name, string executable, string mainReactorTypeName)
    {
        // Exactly one of executable and main reactor type must be non-blank. Both or neither
        // throws.
        if (string.IsNullOrWhiteSpace(executable) && string.IsNullOrWhiteSpace(mainReactorTypeName) ||
            !string.IsNullOrWhiteSpace(executable) && !string.IsNullOrWhiteSpace(mainReactorTypeName))
        {
            throw new ArgumentException("Either an entry point or main reactor type must be specified.");
        }

        Name = name;
        MainReactorTypeName = mainReactorTypeName;
        Executable = executable;
        AvailableSettings = [];
        Capabilities = [];
    }

    /// <summary>
    /// Tests for null, not blank, so any non-null Executable, even empty, makes this true.
    /// </summary>
    public bool IsSelfHosting => Executable != null;

    public string Name
    {
        get { return name; }
        set
        {
            // Blank names throw, including ones passed to the constructor.
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("An app name is required.");
            name = value;
        }
    }

    public string Description { get; set; }

    /// <summary>
    /// To launch an executable, this is the path to the executable.  To launch a library, this should be null and the
    /// <see cref="MainReactorTypeName"/> set to a non-null value.
    /// </summary>
    public string Executable { get; set; }

    /// <summary>
    /// Arguments to pass to the executable, if different from those determined by `host.settings.json`.
    /// </summary>
    public string Arguments { get; set; }

    public List<string> Capabilities { get; set; }

    public string MainReactorTypeName { get; set; }
    public List<AppSetting> AvailableSettings { get; set; }

    public bool AllowReprocessing { get; set; }

    public AppPackage Package { get; set; }
}
