/*
 * Accumulates the slices of one group's series, then builds a Timeseries aligned to the full list
 * of slice starts. Missing starts get the supplied fill rowset, and slices whose start is not in
 * the list are dropped. The shared RowLimiter decides how many slices and rows fit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Seq.Engine.Queries.Executor;

class TimeseriesBuilder
{
    private readonly object[] _key;
    private readonly List<TimeSlice> _slices = new();

    public TimeseriesBuilder(object[] key)
    {
        _key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public void Add(TimeSlice slice)
    {
        if (slice == null)
            throw new ArgumentNullException(nameof(slice));

        _slices.Add(slice);
    }

    public bool TryBuildWithinLimit(
        List<DateTime> allSlices,
        object[][] fillRowset,
        ref RowLimiter limit,
        [NotNullWhen(true)] out Timeseries? result)
    {
        if (allSlices == null)
            throw new ArgumentNullException(nameof(allSlices));

        // Two added slices with the same start make ToDictionary throw.
        var present = _slices.ToDictionary(s => s.SliceStartUtc);

        var slices = allSlices
            .Select(s => present.TryGetValue(s, out var ts) ? ts : new TimeSlice(s, fillRowset))
            .ToArray();

        int j = 0;

        // An empty slice costs one unit of the limit. j counts kept slices: a break skips the
        // header increment, so j equals i unless a truncated slice was kept. With limit 5 and
        // three two-row slices, the third is cut to its one remaining row.
        for (int i = 0; i < slices.Length; ++i, ++j)
        {
            var slice = slices[i];
            var sliceLength = slice.Rowset.Length;
            if (sliceLength == 0)
            {
                if (limit.AddOrSignalLimit())
                    break;
            }
            else if (limit.AddOrSignalLimit(sliceLength))
            {
                var newRowset = slice.Rowset.ToArray();
                Array.Resize(ref newRowset, limit.TakeRemaining());

                var smallerSlice = new TimeSlice(slice.SliceStartUtc, newRowset);
                if (smallerSlice.Rowset.Length == 0)
                    break;

                slices[i] = smallerSlice;
                ++j;
                break;
            }
        }

        if (slices.Length != j)
            Array.Resize(ref slices, j);

        // A series left with no slices still costs one unit unless the limit is already exhausted;
        // if that unit is unavailable, the series is rejected.
        if (slices.Length == 0 && !limit.IsExhausted)
        {
            if (limit.AddOrSignalLimit())
            {
                result = default;
                return false;
            }
        }

        result = new Timeseries(_key, slices);

        return true;
    }
}
