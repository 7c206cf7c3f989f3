using System.Collections.Generic;
using System.Linq;

namespace Seq.Features.OpenTelemetry;

/// <summary>
/// Nests properties whose names are dotted identifiers, so that `http.request.method` becomes
/// `method` within `request` within `http`. A name that would collide with a property already in
/// place, such as `http.request` beside `http.request.method`, is kept flat as it arrived.
/// </summary>
static class UnflattenDottedPropertyNames
{
    public static Dictionary<string, object?> ProcessDottedPropertyNames(Dictionary<string, object?> maybeDotted)
    {
        if (!maybeDotted.Keys.Any(name => name.Contains('.')))
            return maybeDotted;

        var result = new Dictionary<string, object?>();
        var flat = new List<KeyValuePair<string, object?>>();

        // Undotted names go first so that a dotted name never displaces one.
        foreach (var property in maybeDotted.Where(p => !p.Key.Contains('.')))
            result[property.Key] = property.Value;

        foreach (var property in maybeDotted.Where(p => p.Key.Contains('.')))
        {
            if (!IsDottedIdentifier(property.Key) || !TryNest(result, property.Key.Split('.'), property.Value))
                flat.Add(property);
        }

        foreach (var property in flat)
            result.TryAdd(property.Key, property.Value);

        return result;
    }

    /// <summary>
    /// As above, for values of one type: each nested dictionary is turned back into a value by
    /// <paramref name="nest"/>.
    /// </summary>
    public static Dictionary<string, T> ProcessDottedPropertyNames<T>(this Dictionary<string, T> maybeDotted, Func<Dictionary<string, T>, T> nest)
    {
        Dictionary<string, T> Convert(Dictionary<string, object?> properties) =>
            properties.ToDictionary(p => p.Key, p => p.Value is Dictionary<string, object?> nested ? nest(Convert(nested)) : (T)p.Value!);

        return Convert(ProcessDottedPropertyNames(maybeDotted.ToDictionary(p => p.Key, p => (object?)p.Value)));
    }

    static bool TryNest(Dictionary<string, object?> target, string[] path, object? value)
    {
        for (var i = 0; i < path.Length - 1; ++i)
        {
            if (!target.TryGetValue(path[i], out var existing))
            {
                var created = new Dictionary<string, object?>();
                target[path[i]] = created;
                target = created;
            }
            else if (existing is Dictionary<string, object?> nested)
            {
                target = nested;
            }
            else
            {
                return false;
            }
        }

        return target.TryAdd(path[^1], value);
    }

    /// <summary>
    /// True when every dot-separated part is an identifier: a letter or underscore, then letters,
    /// digits or underscores.
    /// </summary>
    public static bool IsDottedIdentifier(string name)
    {
        return name.Split('.').All(part =>
            part.Length > 0 &&
            (char.IsLetter(part[0]) || part[0] == '_') &&
            part.All(ch => char.IsLetterOrDigit(ch) || ch == '_'));
    }
}
