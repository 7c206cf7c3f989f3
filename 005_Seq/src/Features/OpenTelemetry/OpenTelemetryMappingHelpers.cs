using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Google.Protobuf;
using Google.Protobuf.Collections;
using OpenTelemetry.Proto.Common.V1;
using Seq.InputOutput.Ingestion;
using Seq.Util.Collections;
using Seq.Util.IO;
using Serilog.Events;
using Serilog.Parsing;

namespace Seq.Features.OpenTelemetry;

static class OpenTelemetryMappingHelpers
{
    /// <summary>
    /// Any non-null value becomes text through its own ToString, so numbers and booleans are
    /// accepted as strings.
    /// </summary>
    public static string? CoerceToString(object? value)
    {
        return value?.ToString();
    }

    static IReadOnlyList<string>? CoerceToStringList(object? value)
    {
        // Accepted only as an array in which every element is a string; a single non-string
        // element rejects the whole list.
        if (value is not object?[] values)
            return null;

        var result = new List<string>();
        foreach (var element in values)
        {
            if (element is not string s)
                return null;
            
            result.Add(s);
        }

        return result;
    }

    public static Dictionary<string, object?>? CollectAttributes(RepeatedField<KeyValue>? attributes)
    {
        Dictionary<string, object?>? properties = null;
        // Null or empty attribute lists yield null rather than an empty dictionary.
        if (attributes?.Count > 0)
        {
            properties = UnflattenDottedPropertyNames.ProcessDottedPropertyNames(attributes
                .ToDictionaryDistinct(ra => ra.Key, ra => OpenTelemetryConvert.AnyToSeqSafeObject(ra.Value)));
        }

        return properties;
    }

    public static Dictionary<string, object?>? CollectScopeAttributes(InstrumentationScope? scope)
    {
        var scopeAttributes = CollectAttributes(scope?.Attributes);
        // The scope name is stored under "name" and overwrites any scope attribute with that key.
        if (!string.IsNullOrWhiteSpace(scope?.Name))
        {
            (scopeAttributes ??= [])["name"] = scope.Name;
        }

        return scopeAttributes;
    }

    public static void RenderTemplate(
        string messageTemplate,
        Dictionary<string, object?> properties,
        IReadOnlyList<string>? renderings,
        TextWriter output)
    {
        MessageTemplate parsedMessageTemplate = MessageTemplateSyntax.Parse(messageTemplate);

        MessageTemplateSyntax.Render(parsedMessageTemplate, properties, renderings, output);
    }

    public static (Dictionary<string, object?>, string?, IReadOnlyList<string>?, string?) UnpackAttributes(
        IEnumerable<KeyValue> attributes)
    {
        var properties = new Dictionary<string, object?>();

        // Attempt to detect the typical generated Seq LogContext structure. This will almost
        // certainly be seen from users of .NET Serilog bridging to Open Telemetry.
        string? template = null;
        string? exceptionType = null;
        string? exceptionMessage = null;
        string? exceptionStackTrace = null;
        IReadOnlyList<string>? renderings = null;

        foreach (var kvp in attributes)
        {
            // The value is converted before the null-key check, so an entry without a key is still
            // depth-checked.
            var value = OpenTelemetryConvert.AnyToSeqSafeObject(kvp?.Value);

            if (kvp?.Key == null)
                continue;

            switch (kvp.Key)
            {
                // Both template keys assign the same variable, so whichever appears later in the
                // attribute list wins.
                case "{OriginalFormat}" when CoerceToString(value) is { } s1:
                    template = s1;
                    break;
                // This token is used in the OTEL generated specifications, so support it too
                //https://github.com/open-telemetry/opentelemetry-specification/blob/0f9452c761d3c9662639a1332e995caed04bf74b/semantic_conventions/trace/console.yaml#L14
                case "message_template.text" when CoerceToString(value) is { } s2:
                    template = s2;
                    break;
                case "exception.type" when CoerceToString(value) is { } s3:
                    exceptionType = s3;
                    break;
                // Additionally, use the OTEL transcoding of exception properties
                // https://github.com/open-telemetry/opentelemetry-specification/blob/0f9452c761d3c9662639a1332e995caed04bf74b/semantic_conventions/trace/exceptions.yaml#L7
                case "exception.message" when CoerceToString(value) is { } s4:
                    exceptionMessage = s4;
                    break;
                case "exception.stacktrace" when CoerceToString(value) is { } s5:
                    exceptionStackTrace = s5;
                    break;
                // Renderings that are not a list of strings fall through to the default arm and
                // are kept as an ordinary property.
                case "message_template.renderings" when CoerceToStringList(value) is { } s6:
                    renderings = s6;
                    break;
                // Recognised keys whose value fails coercion also fall through here and are kept
                // as ordinary properties.
                default:
                    properties[kvp.Key] = value;
                    break;
            }
        }

        var exceptionString = OpenTelemetryExceptionFormat.ToExceptionString(
            exceptionMessage,
            exceptionType,
            exceptionStackTrace);

        return (properties, template, renderings, exceptionString);
    }

    /// <summary>
    /// Treats a body string as a template only when every property it names exists and its
    /// rendering fits within the limit.
    /// </summary>
    public static (string message, string messageTemplate) HeuristicGetMessage(
        string maybeTemplate,
        Dictionary<string, object?> properties,
        IReadOnlyList<string>? renderings,
        ulong rawEventMaximumContentLength)
    {
        MessageTemplate parsedMessageTemplate = MessageTemplateSyntax.Parse(maybeTemplate);

        // If the `MessageTemplate` refers to a property whose root name does not appear in the record, then
        // lets just assume it's not a `MessageTemplate` at all (it's probably a plain string!) and use it
        // as-is, escaping it for use as the `MessageTemplate`.
        foreach (var propertyToken in parsedMessageTemplate.Tokens.OfType<PropertyToken>())
        {
            // Only the root of a dotted or indexed name is checked, so a nested path that is
            // missing below the root still passes.
            if (!properties.GetAlternateLookup<ReadOnlySpan<char>>()
                    .ContainsKey(MessageTemplateSyntax.GetRootPropertyName(propertyToken.PropertyName.AsSpan())))
                return (maybeTemplate, MessageTemplateSyntax.EscapeLiteralText(maybeTemplate));
        }

        // We can check that all the values we need are present in the record, so let's render
        // the `MessageTemplate`.
        using var messageStringWriter = new LimitedStringWriter((long)rawEventMaximumContentLength);
        MessageTemplateSyntax.Render(parsedMessageTemplate, properties, renderings, messageStringWriter);

        // If the rendering was too long, let's just give up and assume it's just not a `MessageTemplate` at all
        // (it's probably a plain string!)
        if (messageStringWriter.ExceededLimit)
            return (maybeTemplate, MessageTemplateSyntax.EscapeLiteralText(maybeTemplate));

        // now that we've rendered it let's store it as a message and use the template as a template
        string message = messageStringWriter.ToString();

        // Reaching this point means the body is taken as a real template, which gives it its own
        // event type rather than a per-message one.
        return (message, maybeTemplate);
    }
}
