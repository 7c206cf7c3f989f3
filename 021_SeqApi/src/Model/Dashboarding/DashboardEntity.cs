/*
 * Describes a dashboard as an Entity with a title, an owner, a protection flag, an optional signal
 * expression and a chart list created empty.
 */
using System.Collections.Generic;
using Seq.Api.Model.Signals;

namespace Seq.Api.Model.Dashboarding {
    public class DashboardEntity : Entity {
        public string Title { get; set; }

        public string OwnerId { get; set; }

        public bool IsProtected { get; set; }

        public SignalExpressionPart SignalExpression { get; set; }

        public List<ChartPart> Charts { get; set; } = new List<ChartPart>();
    }
}
