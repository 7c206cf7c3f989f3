// Stand-in for the Superpower package, written from its callers in this repository.
namespace Superpower.Model;

/// <summary>
/// A place in the source text: zero-based absolute offset, one-based line and column.
/// </summary>
public readonly record struct Position(int Absolute, int Line, int Column)
{
    public static Position Zero { get; } = new(0, 1, 1);

    /// <summary>
    /// No position (line 0); stands for "unknown" in results.
    /// </summary>
    public static Position Empty { get; } = default;

    public bool HasValue => Line > 0;

    public Position Advance(char overChar) =>
        overChar == '\n' ? new(Absolute + 1, Line + 1, 1) : new(Absolute + 1, Line, Column + 1);

    public override string ToString() => $"line {Line}, column {Column}";
}
