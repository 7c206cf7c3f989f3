using System;
using System.Collections.Generic;
using Serilog.Events;

namespace Seq.Storage.Serilog
{
    /// <summary>
    /// A <see cref="LogEventPropertyValue"/> that renders the raw contained
    /// value without materializing it.
    /// </summary>
    public class LogEventPropertyObjectValue : LogEventPropertyValue
    {
        private readonly object _value;
        private readonly IDictionary<string, string> _formats;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogEventPropertyObjectValue"/> class.
        /// </summary>
        public LogEventPropertyObjectValue(object value, IDictionary<string, string> formats)
        {
            _value = value;
            _formats = formats;
        }

        /// <summary>
        /// The raw value of the property.
        /// </summary>
        public object ObjectValue
        {
            get { return _value; }
        }

        /// <inheritdoc />
        public override void Render(System.IO.TextWriter output, string format = null, IFormatProvider formatProvider = null)
        {
            string rendering;
            // A stored rendering is used only for an exact format-string match; any other format,
            // including null, writes the raw value's ToString.
            if (format != null && _formats.TryGetValue(format, out rendering))
            {
                output.Write(rendering);
            }
            else
            {
                output.Write(ToString());
            }
            
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // A null value renders as the text "null".
            return (_value ?? "null").ToString();
        }
    }
}
