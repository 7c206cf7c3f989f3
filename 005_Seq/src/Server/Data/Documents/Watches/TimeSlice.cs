/*
 * Stored document that counts a watch's events in one hour-long UTC interval, with an inclusive
 * start and an exclusive end. For builds the slice that contains a moment by truncating that
 * moment to the hour. Each id joins a per-watch prefix with a sortable hour stamp, so one watch's
 * slice ids share a prefix and sort by time.
 */
using System;
using Seq.Server.Data.Documents;

namespace Seq.Server.Data.Documents.Watches
{
    public class TimeSlice : Document
    {
        public string WatchId { get; set; }
        public DateTime StartInclusiveUtc { get; set; }
        public DateTime EndExclusiveUtc { get; set; }
        public int CountDuringSlice { get; set; }

        [Obsolete("Persistence constructor")]
        public TimeSlice()
        {
        }

        public TimeSlice(string watchId, DateTime startInclusiveUtc, DateTime endExclusiveUtc)
        {
            if (watchId == null) throw new ArgumentNullException("watchId");
            // Empty and reversed ranges are rejected; the start must be strictly before the end.
            if (endExclusiveUtc <= startInclusiveUtc)
                throw new ArgumentException("Invalid range");

            Id = IdFor(watchId, startInclusiveUtc);
            WatchId = watchId;
            StartInclusiveUtc = startInclusiveUtc;
            EndExclusiveUtc = endExclusiveUtc;
        }

        public static string IdFor(string watchId, DateTime startInclusiveUtc)
        {
            return IdPrefixFor(watchId) + TimeSlice.CompactSortableHour(startInclusiveUtc);
        }

        private static string CompactSortableHour(DateTime dateTime)
        {
            // The minutes are written as a literal 00, so any moment in hour 14 ends its stamp
            // with 1400.
            return dateTime.ToString("yyyyMMddHH00");
        }

        public static string IdPrefixFor(string watchId)
        {
            return "timeslice-" + watchId + "-";
        }

        public bool Includes(DateTime momentUtc)
        {
            // The check is half-open: a moment exactly at EndExclusiveUtc belongs to the next
            // slice.
            return StartInclusiveUtc <= momentUtc && EndExclusiveUtc > momentUtc;
        }

        public static TimeSlice For(string watchId, DateTime momentUtc)
        {
            // Minutes, seconds and ticks are dropped, so 14:05 and 14:59 both give the 14:00 to
            // 15:00 slice and the same id.
            var start = new DateTime(momentUtc.Year, momentUtc.Month, momentUtc.Day, momentUtc.Hour, 0, 0, DateTimeKind.Utc);
            var end = start.AddHours(1);

            return new TimeSlice(watchId, start, end);
        }
    }
}
