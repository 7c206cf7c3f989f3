/*
 * Chart holds one monitoring chart: its id, title, the signal expression that scopes it, its
 * queries and its grid size. The Id and Title setters reject null, empty or whitespace values, so
 * a chart built with the two-argument constructor always has both. The parameterless constructor
 * leaves both null for deserialization. SignalExpression is read through
 * SignalExpressionJsonConverter, which picks the concrete or binary subtype.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Seq.Server.Data.Documents.Signals.Expressions;

namespace Seq.Server.Data.Documents.Monitoring
{
    public class Chart
    {
        string _title;
        string _id;

        [JsonConverter(typeof(SignalExpressionJsonConverter))]
        public SignalExpression SignalExpression { get; set; }

        [Obsolete("Used only for migration")]
        public List<string> SignalIds { get; set; }

        public List<ChartQuery> Queries { get; set; } = new List<ChartQuery>();
        
        public ChartDisplayStyle DisplayStyle { get; set; } = new ChartDisplayStyle();

        [Obsolete("Persistence constructor")]
        public Chart()
        {
        }

        /// <summary>
        /// Title is assigned before Id, so when both arguments are blank the exception reports the
        /// missing title.
        /// </summary>
        public Chart(string id, string title)
        {
            Title = title;
            Id = id;
        }

        public string Id
        {
            get { return _id; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("An id is required.");
                _id = value;
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("A title is required.");
                _title = value;
            }
        }
    }

    public class ChartDisplayStyle
    {
        /// <summary>
        /// New charts default to 6 columns wide and 1 row high.
        /// </summary>
        public int WidthColumns { get; set; } = 6;
        public int HeightRows { get; set; } = 1;
    }
}
