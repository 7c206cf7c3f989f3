/*
 * The rows produced for one time slice, labelled with the slice's UTC start; the rowset is
 * required.
 */
using System;

namespace Seq.Engine.Queries.Executor;

public class TimeSlice
{
    public DateTime SliceStartUtc { get; }
    public object[][] Rowset { get; }

    public TimeSlice(DateTime sliceStartUtc, object[][] rowset)
    {
        SliceStartUtc = sliceStartUtc;
        Rowset = rowset ?? throw new System.ArgumentNullException(nameof(rowset));
    }
}
