/*
 * Stored signal document: a required title, optional description, lists of filters and tagged
 * properties, a restriction flag and grouping settings.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Features.Filters.Model;

namespace Seq.Server.Data.Documents.Signals
{
    public class Signal : Document
    {
        string? _title;

        [Obsolete("Persistence constructor")]
        public Signal()
        {
        }

        /// <summary>
        /// Both lists start empty here; the persistence constructor leaves them null.
        /// </summary>
        public Signal(string? title)
        {
            Title = title;
            Filters = new List<SignalFilter>();
            TaggedProperties = new List<TaggedProperty>();
        }

        public string? Title
        {
            get => _title;
            // Null, empty or whitespace titles throw ArgumentException, including when set from
            // the constructor.
            set => _title = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A title is required") : value;
        }
        
        public string? Description { get; set; }

        public List<SignalFilter> Filters { get; set; }

        public List<TaggedProperty> TaggedProperties { get; set; }

        public bool IsRestricted { get; set; }

        public SignalGrouping Grouping { get; set; }

        /// <summary>
        /// Group name paired with SignalGrouping.Explicit, as the grouping migration sets them
        /// together.
        /// </summary>
        public string? ExplicitGroupName { get; set; }
    }
}
