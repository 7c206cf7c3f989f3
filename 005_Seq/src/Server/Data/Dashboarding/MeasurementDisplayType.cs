/*
 * Chart forms for a dashboard measurement: line, bar, point, single value, or pie.
 */
namespace Seq.Server.Data.Dashboarding
{
    public enum MeasurementDisplayType
    {
        Line = 0,
        Bar = 1,
        Point = 2,
        Value = 3,
        Pie = 4,
    }
}
