namespace Flare.Indexes {
  public class IndexDefinition {
    /// <summary>
    /// A human-readable label that identifies the purpose of this index.
    /// </summary>
    public string Description { get; }
    /// <summary>
    /// The ID for this index.
    /// </summary>
    public System.Guid Id { get; }
    /// <summary>
    /// An expression which defines whether an event is indexed by this index.
    /// </summary>
    public string Predicate { get; }

    public IndexDefinition(string description, System.Guid id, string predicate) {
      // An empty GUID is rejected as an ID.
      if (id == System.Guid.Empty) {
        throw new System.ArgumentOutOfRangeException(nameof(id));
      }

      // Description and predicate must not be null; the predicate is kept as unparsed text.
      Description = description ?? throw new System.ArgumentNullException(nameof(description));
      Id = id;
      Predicate = predicate ?? throw new System.ArgumentNullException(nameof(predicate));
    }                                                                                                              
  }
}
