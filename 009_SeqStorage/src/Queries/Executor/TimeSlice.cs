/*
 * Rows produced for one time slice, keyed by its UTC start. The rowset must be non-null but may be
 * empty.
 */
using System;

namespace Seq.Storage.Queries.Executor
{
    public class TimeSlice
    {
        public DateTime SliceStartUtc { get; }
        public object[][] Rowset { get; }

        public TimeSlice(DateTime sliceStartUtc, object[][] rowset)
        {
            if (rowset == null) throw new ArgumentNullException("rowset");

            SliceStartUtc = sliceStartUtc;
            Rowset = rowset;
        }
    }
}
