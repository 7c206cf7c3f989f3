namespace Seq.Diagnostics.Status;

/// <summary>
/// State of the notifications that the system sends; the server registers one instance.
/// </summary>
class SystemNotificationState
{
}
