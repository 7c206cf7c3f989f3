using Flare.Expressions;

namespace Flare.Indexes {
  /// <summary>
  /// Pairs an index ID with the predicate that determines which events the index matches.
  /// </summary>
  public readonly struct IndexPredicate {
    /// <summary>
    /// Pairs an index ID with the predicate that selects its events.
    /// </summary>
    public IndexPredicate(System.Guid id, FilterPlanPredicate predicate) {
      Id = id;
      Predicate = predicate;
    }

    public System.Guid Id { get; }
    public FilterPlanPredicate Predicate { get; }
  }
}
