/*
 * Wraps an arbitrary ingested value, usually a JSON token, as a Serilog property value, with
 * optional pre-rendered strings keyed by format name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog.Events;

namespace Seq.InputOutput.Ingestion;

class LogEventPropertyObjectValue : LogEventPropertyValue
{
    static readonly IReadOnlyDictionary<string, string?> NoFormats = new Dictionary<string, string?>();
    readonly object? _value;
    readonly IReadOnlyDictionary<string, string?> _formats;

    public LogEventPropertyObjectValue(object? value, IReadOnlyDictionary<string, string?>? formats)
    {
        _value = value;
        _formats = formats ?? NoFormats;
    }

    public override void Render(TextWriter output, string? format = null, IFormatProvider? formatProvider = null)
    {
        // Order of choice: a pre-rendered string for the requested format, then a JSON string's
        // text without quotes, then any other token as compact JSON, then ToString; formatProvider
        // is not consulted.
        if (format != null && _formats.TryGetValue(format, out var renderedWithFormat))
        {
            output.Write(renderedWithFormat);
        }
        else if (_value is JToken { Type: JTokenType.String })
        {
            output.Write(((JToken) _value).Value<string>());
        }
        else if (_value is JToken token)
        {
            output.Write(token.ToString(Formatting.None));
        }
        else
        {
            output.Write(ToString());
        }
    }

    /// <summary>
    /// A null value renders as the text "null".
    /// </summary>
    public override string ToString() => (_value ?? "null").ToString() ?? "";
}
