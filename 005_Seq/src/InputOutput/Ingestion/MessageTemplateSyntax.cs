/*
 * Parses, escapes and renders message templates against a property dictionary. Render walks the
 * template's tokens, writing text as-is and resolving each property token, possibly dotted,
 * through nested dictionaries. A property token with a format takes the next precomputed rendering
 * in order, when one remains. A token that cannot be resolved is written back as its own text.
 * Values are formatted with the invariant culture, and alignment is applied through the Padding
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Seq.InputOutput.Emission;
using Serilog.Events;
using Serilog.Parsing;

namespace Seq.InputOutput.Ingestion;

static class MessageTemplateSyntax
{
    public static MessageTemplate Parse(string template)
    {
        return Parser.Parse(template);
    }

    public static string EscapeLiteralText(string text)
    {
        // Doubling braces keeps them literal when the text is parsed, so "a{b}" becomes "a{{b}}".
        return text.Replace("{", "{{").Replace("}", "}}");
    }

    public static ReadOnlySpan<char> GetRootPropertyName(ReadOnlySpan<char> maybeDottedName)
    {
        // "a.b.c" yields "a", and an empty name is returned unchanged.
        return TryGetNextStep(maybeDottedName, out var name, out _)
            ? name
            : maybeDottedName;
    }

    public static void Render(MessageTemplate template, IReadOnlyDictionary<string, object?> properties, IReadOnlyList<string>? renderings, TextWriter output)
    {
        var nextRendering = 0;
        foreach (var token in template.Tokens)
        {
            if (token is TextToken tt)
            {
                output.Write(tt.Text);
                continue;
            }

            if (token is PropertyToken pt)
            {
                string? formatted = null;
                // Renderings are consumed in order only by tokens that carry a format. Unformatted
                // tokens, and formatted ones after the list runs out, render from the raw value.
                if (renderings != null && pt.Format != null && nextRendering < renderings.Count)
                {
                    formatted = renderings[nextRendering];
                    ++nextRendering;
                }
                RenderProperty(properties, pt, formatted, output);
            }
            else
            {
                output.Write(token);
            }
        }
    }

    static void RenderProperty(IReadOnlyDictionary<string, object?> properties, PropertyToken pt, string? rendering, TextWriter output)
    {
        var propName = pt.PropertyName.AsSpan();

        if (!TryGetNextStep(propName, out var name, out propName))
        {
            output.Write(pt);
            return;
        }

        // The first segment is looked up in the top-level properties, and each later segment must
        // descend into a nested read-only dictionary. For example, "user.name" with user = {name:
        // "x"} renders x. A missing key or a non-dictionary value writes the token text unchanged.
        if (!properties.TryGetValue(name.ToString(), out var current))
        {
            output.Write(pt);
            return;
        }
        
        while (TryGetNextStep(propName, out name, out propName))
        {
            if (current is not IReadOnlyDictionary<string, object?> nested)
            {
                output.Write(pt);
                return;
            }

            properties = nested;
            if (!properties.TryGetValue(name.ToString(), out current))
            {
                output.Write(pt);
                return;
            }
        }

        if (!pt.Alignment.HasValue)
        {
            // A precomputed rendering, when present, takes the place of the raw value.
            RenderPropertyUnaligned(rendering ?? current, output);
            return;
        }

        // A dreadful, dreadful hack. Need to get rid of all this when we build message
        // templates from message templates. Or get the `Padding` helper made internal
        // upstream.
        
        var propertyValueWrite = new StringWriter();
        RenderPropertyUnaligned(rendering ?? current, propertyValueWrite);
        var propertyValue = propertyValueWrite.ToString();
        // A value at least as wide as the alignment width is written without padding.
        if (propertyValue.Length >= pt.Alignment.Value.Width)
        {
            output.Write(propertyValue);
        }
        else
        {
            Padding.Apply(output, propertyValue, pt.Alignment.Value);
        }
    }

    static void RenderPropertyUnaligned(object? value, TextWriter output)
    {
        // Null renders as the word null and booleans as lowercase true or false. IFormattable
        // values use the invariant culture with no format string, and anything else goes through
        // EmissionFormatter, so the token's own format is applied only via a precomputed
        // rendering.
        if (value == null)
        {
            output.Write("null");
        }
        else if (value is string s)
        {
            output.Write(s);
        }
        else if (value is IFormattable formattable)
        {
            output.Write(formattable.ToString(null, CultureInfo.InvariantCulture));
        }
        else if (value is bool b)
        {
            output.Write(b ? "true" : "false");
        }
        else
        {
            EmissionFormatter.Serialize(output, value);
        }
    }

    // https://github.com/serilog/serilog/pull/1665/files#diff-1bf0b4b08c7f7b33b473015cde5457d2aa1bd6196d4b32a838026b1c7f4bbfb0R36
    static bool TryGetNextStep(ReadOnlySpan<char> path, out ReadOnlySpan<char> name, out ReadOnlySpan<char> rest)
    {
        // Splits a path at its first dot, so "a.b.c" gives name "a" and rest "b.c", and "a" gives
        // name "a" with an empty rest. An empty path returns false, which ends the walk in
        // RenderProperty.
        if (path.Length == 0)
        {
            name = default;
            rest = default;
            return false;
        }
        
        var next = path.IndexOf('.');
        if (next == -1)
        {
            name = path;
            rest = default;
            return true;
        }

        name = path[..next];
        rest = next == name.Length - 1 ? default : path[(next + 1)..];
        return true;
    }
        
    static readonly MessageTemplateParser Parser = new MessageTemplateParser();
}
