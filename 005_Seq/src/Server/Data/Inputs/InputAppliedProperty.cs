/*
 * A named value applied by an input. The setter rejects a null or blank name, but the
 * parameterless persistence constructor leaves the name null until it is assigned.
 */
using System;

namespace Seq.Server.Data.Inputs
{
    public class InputAppliedProperty
    {
        string _name;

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
            get { return _name; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("A name must be provided.");

                _name = value;
            }
        }

        public object Value { get; set; }
    }
}
