/*
 * Five slice lengths, from an hour up to a year.
 */
namespace Seq.Api.Model.Watches {
    public enum TimeSliceDuration {
        Hour,
        Day,
        Week,
        Month,
        Year
    }
}
