/*
 * Chart size in grid units, defaulting to six columns by one row.
 */
namespace Seq.Data.Dashboarding
{
    public class ChartDisplayStyle
    {
        public int WidthColumns { get; set; } = 6;

        public int HeightRows { get; set; } = 1;
    }
}
