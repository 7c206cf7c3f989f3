/*
 * Stores a titled dashboard document with an owner, a version starting at 1, an optional signal
 * expression and its charts.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Seq.Server.Data.Documents.Signals.Expressions;

namespace Seq.Server.Data.Documents.Monitoring
{
    public class Dashboard : Document
    {
        public int Version { get; set; } = 1;
        public string OwnerId { get; set; }

        string _title;

        [JsonConverter(typeof(SignalExpressionJsonConverter))]
        public SignalExpression SignalExpression { get; set; }

        public List<Chart> Charts { get; set; }


        /// <summary>
        /// Leaves Charts null and Title unset.
        /// </summary>
        [System.Obsolete("Persistence constructor")]
        public Dashboard()
        {
        }

        /// <summary>
        /// Only this constructor creates the Charts list.
        /// </summary>
        public Dashboard(string title)
        {
            Title = title;
            Charts = new List<Chart>();
        }

        public string Title
        {
            get { return _title; }
            // Blank or whitespace-only titles throw ArgumentException.
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A title is required.");
                _title = value;
            }
        }
    }
}
