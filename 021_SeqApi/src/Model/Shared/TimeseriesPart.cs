/*
 * Holds a key of untyped values and an array of time slices.
 */
namespace Seq.Api.Model.Shared {
    public class TimeseriesPart {
        public object[] Key { get; set; }

        public TimeSlicePart[] Slices { get; set; }
    }
}
