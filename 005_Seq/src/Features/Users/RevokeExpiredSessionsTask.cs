/*
 * Every five minutes, asks the session list to clean up expired sessions. The list is resolved
 * lazily, on the first run rather than at construction.
 */
using System;
using System.Threading;
using Seq.Tasks;

namespace Seq.Features.Users;

[ServerTask(
    name: "Authentication Idle Session Cleanup",
    millisecondsInterval: 5 * 60 * 1000, // 5 minutes
    isLongRunning: false)]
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
