/*
 * Ways a dashboard measurement can be displayed.
 */
namespace Seq.Server.Data.Monitoring
{
    public enum MeasurementDisplayType
    {
        Line,
        Bar,
        Point,
        Value,
        Pie
    }
}
