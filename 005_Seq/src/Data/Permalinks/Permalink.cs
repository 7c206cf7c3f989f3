namespace Seq.Data.Permalinks;

/// <summary>
/// A permanent webpage for a particular event.
/// </summary>
public class Permalink : Document
{
    /// <summary>
    /// Create an empty instance.
    /// </summary>
    [Obsolete("Persistence constructor")]
    public Permalink()
    {
    }

    /// <summary>
    /// Create a new permalink.
    /// </summary>
    public Permalink(string ownerId, string eventId, string clefDocument)
    {
        // All three inputs are required; CreatedUtc is set from the current UTC time.
        OwnerId = ownerId ?? throw new ArgumentNullException(nameof(ownerId));
        EventId = eventId ?? throw new ArgumentNullException(nameof(eventId));
        CreatedUtc = DateTime.UtcNow;
        ClefDocument = clefDocument ?? throw new ArgumentNullException(nameof(clefDocument));
    }

    /// <summary>
    /// The ID of the user that created the permalink.
    /// </summary>
    public string? OwnerId { get; set; }

    /// <summary>
    /// The ID of the `Seq.Api.StreamEvent` that the permalink refers to.
    /// </summary>
    public string? EventId { get; set; }

    /// <summary>
    /// When the permalink was created (UTC).
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// A snapshot of the event when the permalink was saved.
    /// </summary>
    public string? ClefDocument { get; set; }
}
