/*
 * Shared steps for mapping OpenTelemetry attribute collections into Seq properties. Resource and
 * scope attributes become plain dictionaries. UnpackAttributes sorts a log record's attributes
 * into ordinary properties plus the specially named message template, renderings and exception
 * fields. RenderTemplate and HeuristicGetMessage then parse templates through
 * MessageTemplateSyntax and render them against those properties into message text.
 */
using Google.Protobuf.Collections;
using Logging = Serilog.Parsing;
using OpenTelemetry.Proto.Common.V1;
using Seq.InputOutput.Ingestion;
using Seq.Util.Collections;
using Seq.Util.IO;

namespace Seq.Server.Features.OpenTelemetry;

static class OpenTelemetryMappingHelpers
{
    // Governing specification: https://opentelemetry.io/docs/specs/otel/common/#attribute

    public static string? CoerceToString(object? value)
    {
        // Only null yields null. Every other value, including arrays and numbers, becomes its
        // ToString() text.
        if (value is null)
            return null;
        
        return value.ToString()!;
    }

    static IReadOnlyList<string>? CoerceToStringList(object? value)
    {
        // Succeeds only for an array whose items are all strings. A single non-string item rejects
        // the whole list, while an empty array gives an empty list.
        if (value is not object[] values)
            return null;

        var strings = new List<string>();
        foreach (var item in values)
        {
            if (item is not string s)
                return null;

            strings.Add(s);
        }
        return strings;
    }
    
    public static Dictionary<string, object>? CollectAttributes(
        RepeatedField<KeyValue>? attributes)
    {
        Dictionary<string, object>? properties = null;
        
        // A null or empty attribute list gives null rather than an empty dictionary.
        if (attributes is { Count: > 0 } attrs)
        {
            properties = attrs
                .ToDictionaryDistinct(
                    attr => attr.Key,
                    attr => OpenTelemetryConvert.AnyToSeqSafeObject(attr.Value))
                .ProcessDottedPropertyNames();
        }

        return properties;
    }

    public static Dictionary<string, object>? CollectScopeAttributes(InstrumentationScope? scope)
    {
        Dictionary<string, object>? properties = CollectAttributes(scope?.Attributes);

        if (!string.IsNullOrWhiteSpace(scope?.Name))
        {
            // The scope name is stored under "name", replacing any attribute with that key. It
            // also creates a dictionary when the scope had no attributes.
            properties ??= [];
            properties["name"] = scope.Name;
        }

        return properties;
    }

    public static void RenderTemplate(
        string messageTemplate,
        Dictionary<string, object> properties,
        IReadOnlyList<string>? renderings,
        TextWriter output)
    {
        var maybeTemplate = MessageTemplateSyntax.Parse(messageTemplate);
        MessageTemplateSyntax.Render(maybeTemplate, properties, renderings, output);
    }

    public static (Dictionary<string, object> allMappedAttributes, string? messageTemplate, IReadOnlyList<string>? renderings, string? exceptionString) UnpackAttributes(IEnumerable<KeyValue> attributes)
    {
        var allMappedAttributes = new Dictionary<string, object>();
        string? messageTemplate = null;
        string? maybeExceptionType = null;
        string? maybeExceptionMessage = null;
        string? maybeExceptionStackTrace = null;
        IReadOnlyList<string>? renderings = null;
        
        // Note that `renderings` can also be a string but we don't parse it in that form.
        
        foreach (var attr in attributes)
        {
            var value = OpenTelemetryConvert.AnyToSeqSafeObject(attr?.Value);
            // When a guard fails, such as a null template value or renderings that are not all
            // strings, the attribute falls through to default and is kept as an ordinary property.
            // Repeated keys keep the last value, and "{OriginalFormat}" and
            // "message_template.text" share one slot, so whichever comes later wins.
            switch (attr?.Key)
            {
                // This form is used by certain .NET SDKs
                case "{OriginalFormat}" when CoerceToString(value) is { } s1:
                    messageTemplate = s1;
                    break;
                // This form is used elsewhere
                case "message_template.text" when CoerceToString(value) is { } s2:
                    messageTemplate = s2;
                    break;
                case "exception.type" when CoerceToString(value) is { } s4:
                    maybeExceptionType = s4;
                    break;
                case "exception.message" when CoerceToString(value) is { } s5:
                    maybeExceptionMessage = s5;
                    break;
                case "exception.stacktrace" when CoerceToString(value) is { } s6:
                    maybeExceptionStackTrace = s6;
                    break;
                case "message_template.renderings" when CoerceToStringList(value) is { } s3:
                    renderings = s3;
                    break;
                // A null attribute or a null key is skipped entirely.
                case null:
                    continue;
                default:
                    allMappedAttributes[attr.Key] = value!;
                    break;
            }
        }

        // Exception fields are consumed here and never stored as properties. They are joined by
        // the same formatting used for span events.
        var exceptionString = OpenTelemetryExceptionFormat.ToExceptionString(maybeExceptionMessage, maybeExceptionType, maybeExceptionStackTrace);
        return (allMappedAttributes, messageTemplate, renderings, exceptionString);
    }

    public static (string messageText, string messageType) HeuristicGetMessage(
        string maybeTemplate,
        Dictionary<string, object> properties,
        IReadOnlyList<string>? renderings,
        ulong rawEventMaximumContentLength)
    {
        // The body is treated as a template only if the root name of every placeholder is an
        // existing property. For example, "Hello {User}" renders when a "User" property exists.
        // "Disk at 100% {x}" with no "x" property is kept verbatim, and its escaped text becomes
        // the template.
        var maybeTemplateMessage = MessageTemplateSyntax.Parse(maybeTemplate);
        foreach (var t in maybeTemplateMessage.Tokens.OfType<Logging.PropertyToken>())
        {
            // Should avoid `KeyNotFoundException`
            if (!properties.GetAlternateLookup<ReadOnlySpan<char>>().ContainsKey(MessageTemplateSyntax.GetRootPropertyName(t.PropertyName)))
                return (maybeTemplate, MessageTemplateSyntax.EscapeLiteralText(maybeTemplate));
        }

        using var templateOutput = new LimitedStringWriter((long)rawEventMaximumContentLength);
        MessageTemplateSyntax.Render(maybeTemplateMessage, properties, renderings, templateOutput);
        // Going over the size cap while rendering falls back to the same verbatim treatment
        // instead of failing.
        return
            templateOutput.ExceededLimit
                ? (maybeTemplate, MessageTemplateSyntax.EscapeLiteralText(maybeTemplate))
                : (templateOutput.ToString(), maybeTemplate);
    }
}
