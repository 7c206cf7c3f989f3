namespace Flare.Queries.Executor {
  using System;

  /// <summary>
  /// A timeslice, currently for tye by time v by time  visualization
  /// </summary>
  public class TimeSlice {
    /// <summary>
    /// Gets the slice start UTC.
    /// </summary>
    /// <value>The slice start UTC.</value>
    public DateTime SliceStartUtc { get; }
    /// <summary>
    /// Gets the rowset.
    /// </summary>
    /// <value>The rowset.</value>
    public object[][] Rowset { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeSlice"/> class.
    /// </summary>
    /// <param name="sliceStartUtc">The slice start UTC.</param>
    /// <param name="rowset">The rowset.</param>
    public TimeSlice(DateTime sliceStartUtc, object[][] rowset) {
      SliceStartUtc = sliceStartUtc;
      Rowset = rowset ?? throw new ArgumentNullException(nameof(rowset));
    }
  }
}
