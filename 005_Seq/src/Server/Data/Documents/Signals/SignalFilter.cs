/*
 * One filter expression within a signal, with an optional description, an exclusion flag for that
 * description, and an optional non-strict form.
 */
using System;

namespace Seq.Server.Data.Documents.Signals
{
    public class SignalFilter
    {
        string? _filter;

        [Obsolete("Persistence constructor")]
        public SignalFilter()
        {
        }

        public SignalFilter(string? filter)
        {
            Filter = filter;
        }

        // User-entered title. Not unique.
        public string? Description { get; set; }

        public bool DescriptionIsExcluded { get; set; }

        public string? Filter
        {
            get => _filter;
            // Null or whitespace filters throw, so the public constructor cannot build a filter
            // without text.
            set =>
                _filter = string.IsNullOrWhiteSpace(value)
                    ? throw new ArgumentException("A filter must be provided")
                    : value;
        }

        // An alternative semantics, ignored by legacy versions of
        // the server.
        public string? FilterNonStrict { get; set; }

        public override string? ToString()
        {
            // Prefers the non-strict form when set, e.g. Filter "A" with FilterNonStrict "B"
            // prints "B"; otherwise the strict filter.
            return FilterNonStrict ?? Filter;
        }
    }
}
