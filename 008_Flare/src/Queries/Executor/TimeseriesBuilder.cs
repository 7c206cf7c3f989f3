using System;
using System.Collections.Generic;
using System.Linq;

namespace Flare.Queries.Executor;

/// <summary>
/// Collects slices for one grouping key, then pads gaps and truncates against a shared row limit.
/// </summary>
internal class TimeseriesBuilder {
    private readonly List<TimeSlice> _slices = new();

    private readonly object?[] _key;

    public TimeseriesBuilder(object?[] key) {
        if (key is null) {
            throw new ArgumentNullException(nameof(key));
        }

        _key = key;
    }

    public void Add(TimeSlice slice) {
        if (slice is null) {
            throw new ArgumentNullException(nameof(slice));
        }

        _slices.Add(slice);
    }

    /// <summary>
    /// Every start in allSlices gets a slice, using fillRowset where none was added. The limit is
    /// passed by ref so later builders see what this one consumed.
    /// </summary>
    public bool TryBuildWithinLimit(List<DateTime> allSlices, object?[][] fillRowset,
                                    ref RowLimiter limit, out Timeseries? result) {
        if (allSlices is null) {
            throw new ArgumentNullException(nameof(allSlices));
        }

        // fill in any missing slices
        var present = _slices.ToDictionary(s => s.SliceStartUtc);

        // Output follows the order of allSlices, not the order slices were added; duplicate start
        // times in _slices make ToDictionary throw.
        var rowsets = allSlices.Select(s =>
            present.TryGetValue(s, out var p) ? p : new TimeSlice(s, fillRowset))
                               .ToArray();

        var index = 0;
        foreach (var slice in rowsets) {
            // An empty slice still costs one unit of the limit, so padded gaps cannot run on
            // forever.
            if (slice.Rowset.Length == 0) {
                // fill rowsets can be empty, just skip the slice.
                if (limit.AddOrSignalLimit()) {
                    break;
                }

                index++;
                continue;
            }

            // When a slice would overflow, only the remaining allowance is kept, e.g. 5 rows with
            // 3 left keeps the first 3.
            if (limit.AddOrSignalLimit(slice.Rowset.Length)) {
                // limit is hit, copy out as many as allowed into it.
                var truncated = slice.Rowset.ToArray();
                Array.Resize(ref truncated, limit.TakeRemaining());

                var newSlice = new TimeSlice(slice.SliceStartUtc, truncated);
                // Nothing remained to take, so the slice is dropped rather than returned empty.
                if (newSlice.Rowset.Length == 0) {
                    // all padding rows, we're done, toss this one.
                    break;
                }

                rowsets[index] = newSlice;
                index++;
                break;
            }

            index++;
        }

        // Slices after the stopping point are cut off; index counts the slices kept.
        if (rowsets.Length != index) {
            Array.Resize(ref rowsets, index);
        }

        // Query generation may have limited results from indexed collections before traruncating slices.
        // Return false if the summary is empty, but was not cauase of a the requested event limit.
        // The rowset size will also be 0 if the first hit is a paddding row from a fill, so take limit.IsExhausted into account
        if (rowsets.Length == 0 && !limit.IsExhausted && limit.AddOrSignalLimit()) {
            // Here the limit was not the cause of emptiness; this check also consumes one unit of
            // the limit.
            result = null;
            return false;
        }

        result = new Timeseries(_key, rowsets);
        return true;
    }

    /// <summary>
    /// Appends the other builder's slices; a start time in both would later make ToDictionary
    /// throw.
    /// </summary>
    public void AddRange(TimeseriesBuilder existing) {
        _slices.AddRange(existing._slices);
    }
}
