/*
 * A setting's key is its path of property names, walked by reflection over SeqConfig. Inspect
 * flattens the tree into (key, text, property) triples. TryGetValue scans those triples, while Set
 * and Clear use Locate to reach the owning object and property. Values are converted to text with
 * Format and back with Parse, using the invariant culture. Dictionary properties are left out of
 * the walk, so the Override dictionary is reachable only through the "override." prefix. Its
 * entries are stored as the raw string given, not converted.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Seq.Config.Settings;

/// <summary>
/// Settings by dotted key, such as <c>api.listenUris</c>: each section of <see cref="SeqConfig"/>
/// and its own sections contribute their properties, named as they appear in <c>Seq.json</c>.
/// Keys of the form <c>override.Name</c> address the system setting overrides.
/// </summary>
static class KeyValueSettings
{
    /// <summary>
    /// This prefix is matched case-sensitively, while keys elsewhere are compared ignoring case.
    /// </summary>
    const string OverridePrefix = "override.";
    static readonly CamelCaseNamingStrategy CamelCase = new();

    public static IEnumerable<(string Key, string? Value, PropertyInfo Property)> Inspect(SeqConfig config)
    {
        return Inspect(config, "");
    }

    /// <summary>
    /// The walk is recursive: each section adds its name and a dot to the prefix, so nested
    /// properties come out as keys like "storage.flare.x".
    /// </summary>
    static IEnumerable<(string, string?, PropertyInfo)> Inspect(object target, string prefix)
    {
        foreach (var property in SettingProperties(target.GetType()))
        {
            var key = prefix + ToCamelCase(property.GetUserFacingName());
            var value = property.GetValue(target);
            if (IsSection(property.PropertyType))
            {
                // A null section contributes no keys at all rather than a null value.
                if (value == null) continue;
                foreach (var nested in Inspect(value, key + "."))
                    yield return nested;
            }
            else if (!IsDictionary(property.PropertyType))
            {
                // A leaf whose value is null yields a null string, not an empty one.
                yield return (key, Format(value), property);
            }
        }
    }

    public static bool TryGetValue(SeqConfig config, string key, out string? value, out PropertyInfo? property)
    {
        if (key.StartsWith(OverridePrefix, StringComparison.Ordinal))
        {
            property = null;
            // The text after the prefix is the dictionary key, for example "override.Foo" looks up
            // "Foo".
            var found = config.Override.TryGetValue(key.Substring(OverridePrefix.Length), out var overrideValue);
            value = found ? Format(overrideValue) : null;
            return found;
        }

        // This is a linear scan over the full flattened tree, matching keys case-insensitively.
        foreach (var (k, v, p) in Inspect(config))
        {
            if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                value = v;
                property = p;
                return true;
            }
        }

        value = null;
        property = null;
        return false;
    }

    public static void Set(SeqConfig config, string key, string value)
    {
        if (key.StartsWith(OverridePrefix, StringComparison.Ordinal))
        {
            // The raw string is stored as given, with no conversion to the setting's type.
            config.Override[key.Substring(OverridePrefix.Length)] = value;
            return;
        }

        var (target, property) = Locate(config, key);
        property.SetValue(target, Parse(property.PropertyType, value, key));
    }

    public static void Clear(SeqConfig config, string key)
    {
        if (key.StartsWith(OverridePrefix, StringComparison.Ordinal))
        {
            config.Override.Remove(key.Substring(OverridePrefix.Length));
            return;
        }

        var (target, property) = Locate(config, key);
        var type = property.PropertyType;
        // Cleared values follow the property type: an array becomes an empty array, a non-nullable
        // value type gets its default (int gives 0), and anything else becomes null (int? or
        // string gives null).
        property.SetValue(target, type.IsArray ? Array.CreateInstance(type.GetElementType()!, 0) :
            type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null);
    }

    /// <summary>
    /// Locate matches each dotted part against properties case-insensitively. Every part before the
    /// last must name a section and the last must name a leaf. "api" alone fails because it is a
    /// section, and "api.x.y" fails if x is a leaf.
    /// </summary>
    static (object, PropertyInfo) Locate(SeqConfig config, string key)
    {
        object target = config;
        var parts = key.Split('.');
        for (var i = 0; i < parts.Length; ++i)
        {
            // SingleOrDefault throws if two settable properties match the same part ignoring case.
            var property = SettingProperties(target.GetType())
                .SingleOrDefault(p => p.GetUserFacingName().Equals(parts[i], StringComparison.OrdinalIgnoreCase));

            if (property == null || IsDictionary(property.PropertyType) || IsSection(property.PropertyType) == (i == parts.Length - 1))
                break;

            if (i == parts.Length - 1)
                return (target, property);

            // A null intermediate section gives "not available", which differs from the "not
            // found" error used for unknown names.
            target = property.GetValue(target) ?? throw new ArgumentException($"The setting `{key}` is not available.");
        }

        throw new ArgumentException($"The setting `{key}` was not found.");
    }

    static IEnumerable<PropertyInfo> SettingProperties(Type type)
    {
        // Only properties that can be both read and written qualify, and not ones marked
        // JsonIgnore or Obsolete. This excludes SecretKeyBytes, for example.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite &&
                        p.GetCustomAttribute<JsonIgnoreAttribute>() == null &&
                        p.GetCustomAttribute<ObsoleteAttribute>() == null);
    }

    static bool IsSection(Type type)
    {
        // Only classes declared in the same namespace as SeqConfig count as sections. string lives
        // in System, so it is treated as a leaf.
        return type.IsClass && type.Namespace == typeof(SeqConfig).Namespace;
    }

    static bool IsDictionary(Type type)
    {
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>);
    }

    static string? Format(object? value)
    {
        // The string case must come before IEnumerable, since a string is also enumerable and
        // would otherwise be split into characters. Collections are joined with commas, so an
        // array [1, 2] gives "1,2".
        return value switch
        {
            null => null,
            string s => s,
            System.Collections.IEnumerable items => string.Join(",", items.Cast<object>().Select(i => Convert.ToString(i, CultureInfo.InvariantCulture))),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
    }

    static object? Parse(Type type, string value, string key)
    {
        if (type == typeof(string) || type == typeof(object))
            return value;

        if (type.IsArray)
        {
            var elementType = type.GetElementType()!;
            // The text is split on commas, then items are trimmed and empty items dropped. For
            // example "a, ,b" parses to two elements, "a" and "b". Each element is parsed
            // recursively with the element type.
            var items = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(v => Parse(elementType, v, key)).ToArray();
            var array = Array.CreateInstance(elementType, items.Length);
            // The parsed items are object references, and Array.Copy unboxes them into the typed
            // array.
            Array.Copy(items, array, items.Length);
            return array;
        }

        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null)
        {
            // A blank value for a nullable type means "unset", so this returns null.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            type = underlying;
        }

        try
        {
            if (type.IsEnum)
                return Enum.Parse(type, value, ignoreCase: true);

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value.Trim());
        }
        catch (Exception ex)
        {
            // Any conversion failure is rethrown as an ArgumentException that names the key, with
            // the original exception as its inner exception.
            throw new ArgumentException($"The value `{value}` is not valid for the setting `{key}`.", ex);
        }
    }

    /// <summary>
    /// The name as <see cref="SeqConfig.SerializerSettings"/> writes it, for example MSSql gives msSql.
    /// </summary>
    static string ToCamelCase(string name)
    {
        // Passing false means the name was not given explicitly.
        return CamelCase.GetPropertyName(name, false);
    }
}
