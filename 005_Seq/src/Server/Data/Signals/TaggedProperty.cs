using System;

namespace Seq.Server.Data.Signals;

/// <summary>
/// Provides configuration for sending event property values to list-valued
/// tags in syslog or TCP output. This class is no longer used and may
/// be removed in a later version of Seq; new applications should retain
/// property values instead of tags.
/// </summary>
[Obsolete("Migration only")]
public class TaggedProperty
{
    /// <summary>
    /// Constructor for persistence only.
    /// </summary>
    [Obsolete("Persistence constructor")]
    public TaggedProperty()
    {
    }
    
    public TaggedProperty(string propertyName)
    {
        PropertyName = propertyName;
    }

    public string? PropertyName { get; set; }
    
}
