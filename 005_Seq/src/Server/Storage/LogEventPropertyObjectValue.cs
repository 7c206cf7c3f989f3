/*
 * Wraps an arbitrary object as a Serilog property value that renders as a precomputed string
 * looked up by format name, falling back to the object's own string form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Serilog.Events;

namespace Seq.Server.Storage
{
    class LogEventPropertyObjectValue : LogEventPropertyValue
    {
        readonly object _value;
        readonly IDictionary<string, string> _formats;

        public LogEventPropertyObjectValue(object value, IDictionary<string, string> formats)
        {
            _value = value;
            _formats = formats;
        }

        public object ObjectValue => _value;

        public override void Render(TextWriter output, string? format = null, IFormatProvider? formatProvider = null)
        {
            // A matching format writes its stored string unchanged and ignores formatProvider; a
            // null or unknown format falls back to ToString.
            if (format != null && _formats.TryGetValue(format, out var preformatted))
            {
                output.Write(preformatted);
            }
            else
            {
                output.Write(ToString());
            }
        }

        public override string ToString()
        {
            return (_value ?? "null").ToString();
        }
    }
}
