/*
 * Lists the measurement display types; Line is 0, so it is the default.
 */
namespace Seq.Api.Model.Dashboarding {
    public enum MeasurementDisplayType {
        Line,
        Bar,
        Point,
        Value,
        Pie,
        Heatmap
    }
}
