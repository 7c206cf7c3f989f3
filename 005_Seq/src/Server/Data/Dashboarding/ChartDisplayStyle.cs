/*
 * Gives a chart's size as a width in columns and a height in rows, with defaults of 6 by 1.
 */
namespace Seq.Server.Data.Dashboarding;

public class ChartDisplayStyle
{
    public int WidthColumns { get; set; } = 6;
    public int HeightRows { get; set; } = 1;
}
