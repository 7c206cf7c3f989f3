using Seq.Metastore.Documents;

namespace Seq.Data;

/// <summary>
/// Base class for stored documents identified by an id.
/// </summary>
public abstract class Document : Downgradable, IIdentifiable
{
   /// <summary>
   /// Null until allocated. DeletionPlan.TryScheduleRemove throws for a null id.
   /// </summary>
   public string? Id { get; set; }
}
