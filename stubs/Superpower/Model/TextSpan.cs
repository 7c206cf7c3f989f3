// Stand-in for the Superpower package, written from its callers in this repository.
namespace Superpower.Model;

/// <summary>
/// A run of characters within a source string; what text parsers read and return.
/// </summary>
public readonly record struct TextSpan(string? Source, Position Position, int Length)
{
    public TextSpan(string source) : this(source, Position.Zero, source.Length) { }

    public static TextSpan None { get; } = default;

    public bool IsAtEnd => Length == 0;

    public Result<char> ConsumeChar()
    {
        if (Source == null || Length == 0)
            return Result.Empty<char>(this);

        var ch = Source[Position.Absolute];
        return Result.Value(ch, this, new TextSpan(Source, Position.Advance(ch), Length - 1));
    }

    /// <summary>
    /// The span from this one's start up to the start of <paramref name="next"/>.
    /// </summary>
    public TextSpan Until(TextSpan next) => new(Source, Position, next.Position.Absolute - Position.Absolute);

    public string ToStringValue() => Source?.Substring(Position.Absolute, Length) ?? "";

    public bool EqualsValueIgnoreCase(string value) => Source != null && Length == value.Length &&
        string.Compare(Source, Position.Absolute, value, 0, Length, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>
    /// The position just past the last character of the span.
    /// </summary>
    internal Position End
    {
        get
        {
            var position = Position;
            for (var i = 0; i < Length; ++i)
                position = position.Advance(Source![Position.Absolute + i]);
            return position;
        }
    }

    public override string ToString() => ToStringValue();
}
