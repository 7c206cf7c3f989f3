using System;
using System.Collections.Generic;

namespace Flare.Expressions;

/// <summary>
/// Represents a regex pattern that must be present in serialized events for them
/// to be considered potential matches.
/// </summary>
/// <remarks>Having no pattern, ie `RequiredPattern.None` (equal to default), is acceptable.</remarks>
public struct RequiredPattern
{
    public static readonly RequiredPattern None;

    /// <summary>
    /// Use this value if JSON escape sequences are not accounted for during
    /// querying, and we *may* escape a subset of event text, leading to
    /// differing behaviors between the text-serialized version and the
    /// output of `.ToJson()`.
    /// </summary>
    private const string FallbackPassJsonEscapes = @"\\|";

    /// <summary>
    /// Private representation of the required pattern as a regex.
    /// </summary>
    public string? PatternFragment { get; }

    /// <remarks>
    /// Only valid to be called if the pattern was *already* non-null (since the top-level
    /// query was not always-true).
    /// </remarks>
    public string ToCompleteExpression()
    {
        if (PatternFragment == null)
        {
            throw new InvalidOperationException("`ToCompleteExpression` cannot be called on a `null` pattern.");
        }

        // The leading alternative also matches any event text containing a literal backslash, so
        // escaped text is never ruled out; fragment "abc" yields \\|abc.
        return FallbackPassJsonEscapes + PatternFragment;
    }

    public RequiredPattern(string? patternFragment)
    {
        PatternFragment = patternFragment;
    }

    public override bool Equals(object? obj)
    {
        if (obj is RequiredPattern rp)
        {
            // Compares fragments ordinally; None equals default and any instance built with null.
            return PatternFragment == rp.PatternFragment;
        }
        else
        {
            return false;
        }
    }

    public override int GetHashCode()
    {
        // Consistent with Equals; a null fragment hashes without throwing.
        return EqualityComparer<string?>.Default.GetHashCode(PatternFragment);
    }

    public override string ToString()
    {
        // Returns an empty string for None; otherwise defers to ToCompleteExpression.
        return PatternFragment == null ? string.Empty : ToCompleteExpression();
    }
}
