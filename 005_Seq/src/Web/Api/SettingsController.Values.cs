/*
 * Converts a setting value, as deserialized from a JSON request body, to the CLR type of the
 * settings property it targets. Every branch completes synchronously through Task.FromResult.
 * Conversion failures of the caught kinds become a BadRequestException that names the property.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seq.Data.Shared;

namespace Seq.Web.Api;

partial class SettingsController
{
    /// <summary>
    /// Values arrive as JSON reads them: strings, booleans, integers or objects. A secret arrives as
    /// plain text and is stored encrypted.
    /// </summary>
    Task<object?> ConvertToSettingTypeAsync(PropertyInfo prop, object? value)
    {
        // Unwraps Nullable<T>, so an int? property converts to int while remembering that null is
        // allowed.
        var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
        if (value == null)
        {
            // Null is accepted for reference types and for Nullable<T> properties; a plain value
            // type such as bool requires a value.
            if (type.IsValueType && type == prop.PropertyType)
                throw new BadRequestException($"A value is required for the setting `{prop.Name}`.");
            return Task.FromResult<object?>(null);
        }

        try
        {
            // Secrets are checked before the JToken branch and encrypted from their invariant
            // string form.
            if (type == typeof(SaltedCiphertext))
                return Task.FromResult<object?>(_encryption.Value.Encrypt(Convert.ToString(value, CultureInfo.InvariantCulture)!));

            // TimeSpan is parsed from text with the invariant culture, for example "00:05:00"
            // gives five minutes.
            if (type == typeof(TimeSpan))
                return Task.FromResult<object?>(TimeSpan.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture));

            // Objects and arrays arrive as JToken and are materialized by Json.NET.
            if (value is JToken token)
                return Task.FromResult(token.ToObject(type));

            // Scalars such as a JSON integer read as long are narrowed, for example to int; a
            // value out of range throws OverflowException.
            return Task.FromResult<object?>(Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or JsonException)
        {
            throw new BadRequestException($"The value supplied for the setting `{prop.Name}` is not a valid {type.Name}.");
        }
    }
}
