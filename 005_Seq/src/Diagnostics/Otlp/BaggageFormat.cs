using System;
using System.Collections.Generic;

namespace Seq.Diagnostics.Otlp;

/// <summary>
/// Reads the comma-separated <c>key=value</c> lists (keys and values percent-encoded) that OTLP
/// settings use for headers.
/// </summary>
static class BaggageFormat
{
    public static IEnumerable<(string Name, string Value)> DecodeBaggageString(string? baggage, string source)
    {
        if (string.IsNullOrWhiteSpace(baggage))
            yield break;

        foreach (var member in baggage.Split(','))
        {
            var separator = member.IndexOf('=');
            if (separator <= 0)
                throw new ArgumentException($"The entry `{member.Trim()}` in {source} is not of the form `key=value`.");

            yield return (Uri.UnescapeDataString(member.Substring(0, separator).Trim()),
                Uri.UnescapeDataString(member.Substring(separator + 1).Trim()));
        }
    }
}
