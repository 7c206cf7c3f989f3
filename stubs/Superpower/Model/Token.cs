// Stand-in for the Superpower package, written from its callers in this repository.
namespace Superpower.Model;

/// <summary>
/// A token: its kind and the text it was read from.
/// </summary>
public readonly record struct Token<TKind>(TKind Kind, TextSpan Span)
{
    public bool HasValue => Span != TextSpan.None;

    public Position Position => Span.Position;

    public string ToStringValue() => Span.ToStringValue();
}
