/*
 * Every three days, as the server task attribute schedules it, loads all stored authentication
 * sessions in one document session. It picks those whose expiry time has already passed in UTC,
 * then logs each one at debug level and removes it by id.
 */
using System;
using System.Linq;
using System.Threading;
using Seq.Data.Users;
using Seq.Metastore;
using Seq.Tasks;
using Serilog;

namespace Seq.Features.Users;

[ServerTask(
    name: "Authentication Session Cleanup",
    millisecondsInterval: 3 * 24 * 60 * 60 * 1000, // 3 days
    isLongRunning: false)]
class AuthSessionCleanupTask : IServerTask
{
    readonly DocumentStore _documentStore;
    readonly ILogger _log = Log.ForContext<AuthSessionCleanupTask>();

    public AuthSessionCleanupTask(DocumentStore documentStore)
    {
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
    }
        
    public void Execute(CancellationToken cancel)
    {
        using var session = _documentStore.BeginSession();

        // The comparison is strict, so a session expiring exactly now stays until the next run.
        // DateTime.UtcNow is read again for each session as the lazy query is enumerated.
        var tokens = session.LoadAll<AuthSession>().Where(s => s.ExpiresAtUtc < DateTime.UtcNow);
        foreach (var expired in tokens)
        {
            _log.Debug("Authentication session {AuthSessionId} for {UserId} has expired, removing.", expired.Id, expired.UserId);
            session.Remove<AuthSession>(expired.Id);
        }
    }
}
