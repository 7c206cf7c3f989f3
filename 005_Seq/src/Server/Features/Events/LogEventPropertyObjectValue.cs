/*
 * Serilog property value that wraps a raw object together with a map from format strings to
 * prerendered text. Rendering with a format that is in the map writes the stored text. Every other
 * case falls back to ToString, which writes null as the word null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Serilog.Events;

namespace Seq.Server.Features.Events
{
    public class LogEventPropertyObjectValue : LogEventPropertyValue
    {
        readonly object _value;
        readonly IDictionary<string, string> _formats;

        public LogEventPropertyObjectValue(object value, IDictionary<string, string> formats)
        {
            _value = value;
            _formats = formats;
        }

        public object ObjectValue
        {
            get { return _value; }
        }

        public override void Render(TextWriter output, string format = null, IFormatProvider formatProvider = null)
        {
            string rendered;
            // A null format goes straight to ToString without consulting the map. formatProvider
            // is not used.
            if (format != null && _formats.TryGetValue(format, out rendered))
            {
                output.Write(rendered);
                return;
            }
            output.Write(ToString());
        }

        public override string ToString()
        {
            return (_value ?? "null").ToString();
        }
    }
}
