/*
 * Pairs a series key with its time slices; both arrays are required, and null for either throws
 * ArgumentNullException.
 */
using System;

namespace Flare.Queries.Executor;

public class Timeseries {
    public Timeseries(object?[] key, TimeSlice[] slices) {
        if (key is null) {
            throw new ArgumentNullException(nameof(key));
        }

        if (slices is null) {
            throw new ArgumentNullException(nameof(slices));
        }

        Key = key;
        Slices = slices;
    }

    public object?[] Key { get; }
    public TimeSlice[] Slices { get; }
}
