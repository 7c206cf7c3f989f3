/*
 * Pairs a value expression with a display label, and both setters reject null, empty or
 * whitespace-only text with ArgumentException.
 */
using System;

namespace Seq.Server.Data.Documents.Monitoring
{
    public class Measurement
    {
        string _label;
        string _value;

        /// <summary>
        /// Bypasses validation, leaving both strings null.
        /// </summary>
        [System.Obsolete("Persistence constructor")]
        public Measurement()
        {
        }
        
        /// <summary>
        /// Value is set first, so a blank value throws before the label is checked.
        /// </summary>
        public Measurement(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public string Value
        {
            get => _value;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A value expression is required.");
                _value = value;
            }
        }

        public string Label
        {
            get => _label;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A label is required.");
                _label = value;
            }
        }
    }
}
