using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Seq.Util.SemVer;

/// <summary>
/// A package version in `major.minor.patch[.revision][-prerelease][+metadata]` form, ordered by
/// semantic versioning precedence: build metadata is ignored, and a prerelease sorts before its
/// release. The text it was parsed from is kept, so that file names built from it match.
/// </summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
{
    /// <summary>
    /// Accepts one to four numeric parts with leading zeros allowed; the input is trimmed first, so
    /// the kept text has no surrounding whitespace.
    /// </summary>
    static readonly Regex Format = new(
        @"^(?<numbers>\d+(\.\d+){0,3})(-(?<pre>[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*))?(\+[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?$",
        RegexOptions.CultureInvariant);

    readonly string _text;
    readonly long[] _numbers;
    readonly string[] _prerelease;

    SemanticVersion(string text, long[] numbers, string[] prerelease)
    {
        _text = text;
        _numbers = numbers;
        _prerelease = prerelease;
    }

    public long Major => _numbers[0];

    bool IsPrerelease => _prerelease.Length != 0;

    public static SemanticVersion Parse(string version)
    {
        if (!TryParse(version, out var result))
            throw new FormatException($"The version `{version}` is not a valid semantic version.");
        return result;
    }

    public static bool TryParse(string? version, [NotNullWhen(true)] out SemanticVersion? result)
    {
        result = null;
        var match = version == null ? null : Format.Match(version.Trim());
        if (match is not { Success: true })
            return false;

        var numbers = new long[4];
        var parts = match.Groups["numbers"].Value.Split('.');
        for (var i = 0; i < parts.Length; ++i)
        {
            // Digits only; a part too large for a long makes the parse fail rather than throw.
            if (!long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }

        var pre = match.Groups["pre"];
        // Build metadata survives only in the kept text.
        result = new SemanticVersion(match.Value, numbers, pre.Success ? pre.Value.Split('.') : []);
        return true;
    }

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;

        for (var i = 0; i < _numbers.Length; ++i)
        {
            var c = _numbers[i].CompareTo(other._numbers[i]);
            if (c != 0) return c;
        }

        // When at most one side is a prerelease, the release sorts higher: 1.0.0-beta < 1.0.0, and
        // two releases compare equal.
        if (!IsPrerelease || !other.IsPrerelease)
            return other.IsPrerelease.CompareTo(IsPrerelease);

        for (var i = 0; i < Math.Min(_prerelease.Length, other._prerelease.Length); ++i)
        {
            var c = ComparePrereleaseIdentifier(_prerelease[i], other._prerelease[i]);
            if (c != 0) return c;
        }

        // When one identifier list is a prefix of the other, the longer sorts higher: 1.0.0-alpha
        // < 1.0.0-alpha.1.
        return _prerelease.Length.CompareTo(other._prerelease.Length);
    }

    static int ComparePrereleaseIdentifier(string a, string b)
    {
        var aIsNumeric = long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var an);
        var bIsNumeric = long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out var bn);
        if (aIsNumeric && bIsNumeric) return an.CompareTo(bn);
        // Numeric identifiers sort before alphanumeric ones.
        if (aIsNumeric != bIsNumeric) return aIsNumeric ? -1 : 1;
        // Ordinal and case-sensitive, so "Beta" sorts before "alpha".
        return string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Ignores build metadata: "1.0.0+a" equals "1.0.0+b" although ToString differs.
    /// </summary>
    public bool Equals(SemanticVersion? other) => CompareTo(other) == 0;

    public override bool Equals(object? obj) => obj is SemanticVersion other && Equals(other);

    /// <summary>
    /// Metadata is left out, as in Equals; lower-casing only widens buckets, so equal versions
    /// still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(_numbers[0], _numbers[1], _numbers[2], _numbers[3], string.Join(".", _prerelease).ToLowerInvariant());

    public override string ToString() => _text;

    /// <summary>
    /// Null sorts below every version, and null &gt; null is false.
    /// </summary>
    public static bool operator >(SemanticVersion? a, SemanticVersion? b) => a is not null && a.CompareTo(b) > 0;
    public static bool operator <(SemanticVersion? a, SemanticVersion? b) => b > a;
    /// <summary>
    /// Derived from &lt;, so null &gt;= null and null &lt;= null are true.
    /// </summary>
    public static bool operator >=(SemanticVersion? a, SemanticVersion? b) => !(a < b);
    public static bool operator <=(SemanticVersion? a, SemanticVersion? b) => !(a > b);
    public static bool operator ==(SemanticVersion? a, SemanticVersion? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(SemanticVersion? a, SemanticVersion? b) => !(a == b);
}
