/*
 * Chart styles for a measurement: line, bar, point, value, pie, heatmap.
 */
namespace Seq.Data.Dashboarding;

public enum MeasurementDisplayType
{
    Line,
    Bar,
    Point,
    Value,
    Pie,
    Heatmap
}
