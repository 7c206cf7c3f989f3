/*
 * Holds a chart's width in columns and its height in rows, both defaulting to 0.
 */
namespace Seq.Api.Model.Dashboarding {
    public class ChartDisplayStylePart {
        public int WidthColumns { get; set; }

        public int HeightRows { get; set; }
    }
}
