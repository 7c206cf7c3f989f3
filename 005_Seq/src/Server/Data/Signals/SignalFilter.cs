/*
 * A signal's filter expression with an optional description. Filter must never be set to a blank
 * value, while FilterNonStrict is unchecked and is what ToString prefers when it is set.
 */
using System;
using System.ComponentModel;

namespace Seq.Server.Data.Signals
{
    public class SignalFilter
    {
        string _filter;

        [Obsolete("Persistence constructor")]
        public SignalFilter()
        {
        }

        public SignalFilter(string filter)
        {
            Filter = filter;
        }

        public string Description { get; set; }

        public bool DescriptionIsExcluded { get; set; }

        public string Filter
        {
            get { return _filter; }
            set
            {
                // Null, empty or whitespace-only values throw. An instance built with the
                // parameterless constructor keeps a null Filter until one is assigned.
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("A filter must be provided");

                _filter = value;
            }
        }

        public string FilterNonStrict { get; set; }

        public override string ToString()
        {
            return FilterNonStrict ?? Filter;
        }
    }
}
