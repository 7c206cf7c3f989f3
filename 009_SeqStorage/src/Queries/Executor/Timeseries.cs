/*
 * Timeseries is an immutable key paired with its slices. TimeseriesBuilder collects the slices
 * produced for one key. TryBuildWithinLimit then lays them over the full list of slice starts,
 * filling gaps with a given rowset, and counts rows against a RowLimiter shared by ref. A slice
 * that would cross the limit is cut to the rows still allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Storage.Queries.Executor.Aggregate;
using Seq.Storage.Queries.Planner;

namespace Seq.Storage.Queries.Executor
{
    public class Timeseries
    {
        public object[] Key { get; }
        public TimeSlice[] Slices { get; }

        public Timeseries(object[] key, TimeSlice[] slices)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (slices == null)
                throw new ArgumentNullException("slices");
            Key = key;
            Slices = slices;
        }
    }

    class TimeseriesBuilder
    {
        readonly object[] _key;
        readonly List<TimeSlice> _slices = new List<TimeSlice>();

        public TimeseriesBuilder(object[] key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            _key = key;
        }

        public void Add(TimeSlice slice)
        {
            if (slice == null) throw new ArgumentNullException(nameof(slice));
            _slices.Add(slice);
        }

        public bool TryBuildWithinLimit(List<DateTime> allSlices, object[][] fillRowset, ref RowLimiter limit, out Timeseries result)
        {
            if (allSlices == null)
                throw new ArgumentNullException("allSlices");

            // Throws ArgumentException if two added slices share a start time.
            var present = _slices.ToDictionary(s => s.SliceStartUtc);
            // Output follows allSlices order, and every missing start shares the same fillRowset
            // array.
            var s1 = allSlices.Select(s =>
            {
                TimeSlice sl;
                if (!present.TryGetValue(s, out sl))
                    return new TimeSlice(s, fillRowset);
                return sl;
            }).ToArray();

            int k = 0;
            // k equals j at the top of each pass, and it marks how many slices are kept. An empty
            // slice still uses one row of the limit. Breaking on it keeps k at j, so that slice is
            // dropped.
            for (int j = 0; j < s1.Length; k++, j++)
            {
                var slice = s1[j];
                if (slice.Rowset.Length == 0)
                {
                    if (limit.AddOrSignalLimit())
                        break;
                    continue;
                }
                // On overflow the slice is cut to the remaining rows and kept. For example, with
                // an explicit limit of 5, a count of 3 and a 4-row slice, the first 2 rows are
                // kept. Under the default limit the call throws instead.
                if (limit.AddOrSignalLimit(slice.Rowset.Length))
                {
                    var rowset = slice.Rowset.ToArray();
                    Array.Resize(ref rowset, limit.TakeRemaining());
                    var x = new TimeSlice(slice.SliceStartUtc, rowset);
                    if (x.Rowset.Length == 0)
                        break;
                    s1[k] = x;
                    k++;
                    break;
                }
            }
            // Truncates the array to the slices that were kept.
            if (s1.Length != k)
                Array.Resize(ref s1, k);

            // A series left with no slices still uses one row of the limit. If that row does not
            // fit, no series is produced.
            if (s1.Length == 0 && !limit.IsExhausted && limit.AddOrSignalLimit())
            {
                result = null;
                return false;
            }
            // A true return can still leave the limit exhausted; limit.IsExhausted reports that.
            result = new Timeseries(_key, s1);
            return true;
        }
    }
}
