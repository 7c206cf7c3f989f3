using Seq.Data.Apps;

namespace Seq.Data.Alerting;

/// <summary>
/// An app instance to be invoked in response to an alert occurrence.
/// </summary>
public class AlertNotification
{
    /// <summary>
    /// The id isn't validated; null or blank values are kept as given.
    /// </summary>
    public AlertNotification(string unsafeAssociatedAppInstanceId)
    {
        UnsafeAssociatedAppInstanceId = unsafeAssociatedAppInstanceId;
    }

    /// <summary>
    /// The app instance to invoke. Provided for diagnosis and unsafe for releasing to collections or API results.
    /// </summary>
    public string UnsafeAssociatedAppInstanceId { get; }
}
