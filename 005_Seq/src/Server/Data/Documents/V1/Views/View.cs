/*
 * Old persisted view: a required title and a list of requirement filters.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Data.Documents.V1.Shared;

namespace Seq.Server.Data.Documents.V1.Views
{
    [Obsolete("Use Signal")]
    public class View : Document
    {
        /// <summary>
        /// The persistence constructor leaves Requirements null; the titled constructor creates an
        /// empty list.
        /// </summary>
        [Obsolete("Persistence constructor")]
        public View()
        {
        }

        public View(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("A title is required");
            Title = title;
            Requirements = new List<EventFilter>();
        }

        public string Title { get; set; }
        public List<EventFilter> Requirements { get; set; }
    }
}
