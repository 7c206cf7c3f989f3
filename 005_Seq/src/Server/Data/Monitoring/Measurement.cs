/*
 * Pairs a value expression with a label, as a chart query measurement; both setters throw
 * ArgumentException for null, empty or whitespace input.
 */
using System;
using Superpower;

namespace Seq.Server.Data.Monitoring
{
    public class Measurement
    {
        string _label, _value;

        [Obsolete("Persistence constructor")]
        public Measurement()
        {
        }

        /// <summary>
        /// Assigns through the setters, so a blank value or label throws here, while the
        /// parameterless constructor leaves both null.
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
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("A value expression is required.");

                _value = value;
            }
        }

        public string Label
        {
            get => _label;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("A label is required.");

                _label = value;
            }
        }
    }
}
