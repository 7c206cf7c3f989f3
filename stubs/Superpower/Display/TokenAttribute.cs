// Stand-in for the Superpower package, written from its callers in this repository.
namespace Superpower.Display;

/// <summary>
/// How a token kind is named in error messages: <see cref="Example"/> is its literal text,
/// <see cref="Category"/> the kind of token it is, and <see cref="Description"/> a name for a
/// kind that has no fixed text.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class TokenAttribute : Attribute
{
    public string? Category { get; set; }
    public string? Example { get; set; }
    public string? Description { get; set; }
}
