// ReSharper disable once CheckNamespace
namespace Seq.Features.Installation.Nuget;

/// <summary>
/// Connection details handed to the remote repository clients.
/// </summary>
public class Feed
{
    public Uri Location { get; set; } = null!;
    public System.Net.ICredentials? Credentials { get; set; }
}
