// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Display;

namespace Superpower.Model;

/// <summary>
/// The outcome of a text parser: a value and the input left over, or an error at
/// <see cref="Remainder"/> with a message or the expectations that were not met.
/// </summary>
public readonly struct Result<T>
{
    readonly T _value;

    internal Result(T value, TextSpan location, TextSpan remainder)
    {
        _value = value;
        HasValue = true;
        Location = location;
        Remainder = remainder;
        ErrorMessage = null;
        Expectations = null;
    }

    internal Result(TextSpan remainder, string? errorMessage, string[]? expectations)
    {
        _value = default!;
        HasValue = false;
        Location = remainder;
        Remainder = remainder;
        ErrorMessage = errorMessage;
        Expectations = expectations;
    }

    public bool HasValue { get; }

    /// <summary>
    /// Where the parser started (for a failure, where it failed).
    /// </summary>
    public TextSpan Location { get; }

    public TextSpan Remainder { get; }

    public string? ErrorMessage { get; }

    public string[]? Expectations { get; }

    public Position ErrorPosition => HasValue ? Position.Empty : Remainder.Position;

    /// <summary>
    /// A failure with only expectations, that consumed nothing of <paramref name="input"/>: it lets
    /// alternatives, optional and repeated forms go on. A failure with a message is definite.
    /// </summary>
    internal bool IsMiss(TextSpan input) => !HasValue && ErrorMessage == null && Remainder == input;

    public T Value => HasValue ? _value : throw new InvalidOperationException("The result has no value: " + this);

    public override string ToString() => HasValue
        ? $"Successful parsing of {Value}."
        : Presentation.SyntaxError(Remainder.Position, ErrorMessage ?? Presentation.Unexpected(Remainder), Expectations);
}

public static class Result
{
    public static Result<T> Value<T>(T value, TextSpan location, TextSpan remainder) => new(value, location, remainder);

    public static Result<T> Empty<T>(TextSpan remainder) => new(remainder, null, null);

    public static Result<T> Empty<T>(TextSpan remainder, string errorMessage) => new(remainder, errorMessage, null);

    public static Result<T> Empty<T>(TextSpan remainder, string[] expectations) => new(remainder, null, expectations);

    public static Result<U> CastEmpty<T, U>(Result<T> result) => new(result.Remainder, result.ErrorMessage, result.Expectations);

    /// <summary>
    /// Two misses at the same place: their expectations are joined.
    /// </summary>
    internal static Result<T> Merge<T>(Result<T> first, Result<T> second) =>
        new(second.Remainder, null, Presentation.Join(first.Expectations, second.Expectations));
}
