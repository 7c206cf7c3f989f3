/*
 * Stores a NuGet feed definition with a required name and location, both of which throw
 * ArgumentNullException on null. It also holds an optional username and a password kept as a
 * SaltedCiphertext.
 */
using Draritro.Documents;
using Seq.Server.Data.Shared;

namespace Seq.Server.Data.Feeds;

public class NuGetFeed : Document
{
    string _name, _location;

    /// <summary>
    /// Leaves Name and Location null, bypassing the null checks in their setters.
    /// </summary>
    [Obsolete("Persistence constructor.")]
    public NuGetFeed()
    {
        // Is only ever used for persistence, but unfortunate side effect of deserialization.
    }

    public NuGetFeed(string name, string location)
    {
        Name = name;
        Location = location;
    }

    public string Name
    {
        get => _name;
        set => _name = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Location
    {
        get => _location;
        set => _location = value ?? throw new ArgumentNullException(nameof(value));
    }
    
    public string? Username { get; set; }
    public SaltedCiphertext? Password { get; set; }
}
