/*
 * A named value attached to an API key. The name must be non-blank, and the value may be any
 * object, including null.
 */
using System;

namespace Seq.Server.Data.Documents.Inputs
{
    public class InputAppliedProperty
    {
        string _name;

        /// <summary>
        /// Leaves the name null; only the public setter enforces the non-blank rule.
        /// </summary>
        [Obsolete("Persistence constructor")]
        public InputAppliedProperty()
        {
        }

        public InputAppliedProperty(string name)
        {
            Name = name;
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (String.IsNullOrWhiteSpace(value)) throw new ArgumentException("A name must be provided.");
                _name = value;
            }
        }

        public object Value { get; set; }
    }
}
