/*
 * Holds a time as a string and rows as jagged object arrays.
 */
namespace Seq.Api.Model.Shared {
    public class TimeSlicePart {
        public string Time { get; set; }

        public object[][] Rows { get; set; }
    }
}
