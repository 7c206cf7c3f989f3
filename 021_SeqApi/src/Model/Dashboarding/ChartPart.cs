/*
 * Describes a chart with an id, a title, a description and an optional signal expression. The
 * query list and the display style are created at construction, so they are not null unless they
 * are reassigned.
 */
using System.Collections.Generic;
using Seq.Api.Model.Signals;

namespace Seq.Api.Model.Dashboarding {
    public class ChartPart {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public SignalExpressionPart SignalExpression { get; set; }

        public List<ChartQueryPart> Queries { get; set; } = new List<ChartQueryPart>();

        public ChartDisplayStylePart DisplayStyle { get; set; } = new ChartDisplayStylePart();
    }
}
