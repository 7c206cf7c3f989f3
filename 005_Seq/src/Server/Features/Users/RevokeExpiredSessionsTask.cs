/*
 * A server task that asks the session list to clean up expired sessions; the list is resolved
 * lazily on the first run, not when the task is constructed.
 */
using Seq.Server.Tasks;

namespace Seq.Server.Features.Users;

[ServerTask("Authentication Idle Session Cleanup", 300000, false, false)]
class RevokeExpiredSessionsTask : IServerTask
{
    readonly Lazy<SessionList> _sessions;

    public RevokeExpiredSessionsTask(Lazy<SessionList> sessions)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
    }

    public void Execute(CancellationToken cancel)
    {
        _sessions.Value.CleanupExpiredSessions();
    }
}
