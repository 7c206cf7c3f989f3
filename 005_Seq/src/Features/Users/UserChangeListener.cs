/*
 * Reacts to user lifecycle events by bringing dependent state into line with the user record.
 * Creation may save a personal workspace and record it as the user's default, then refreshes the
 * license status. Updates and removals clear cached permissions, invalidate the OpenID Connect
 * identity mapping and update active alerts. For a user with an Id they also cancel that user's
 * background work and revoke sessions: on update only when the user is deactivated, on removal
 * always. The session list is reached through a Lazy, so it is resolved only when sessions need
 * revoking.
 */
using Seq.Data;
using Seq.Data.Users;
using Seq.Data.Workspaces;
using Seq.Diagnostics;
using Seq.Features.Alerting;
using Seq.Features.Licensing;
using Seq.Features.Security;
using Seq.Features.Settings;
using Seq.Features.Users.OpenIdConnect;
using Seq.Metastore;
using Serilog;

namespace Seq.Features.Users;

sealed class UserChangeListener
{
    readonly AlertProcessor _alertProcessor;
    readonly LicenseStatusTracker _licenseStatusTracker;
    readonly PrincipalSecurityStore _permissionsCache;
    readonly SystemSettings _settings;
    readonly DocumentStore _documentStore;
    readonly OpenIdConnectIdentityMap _identityMap;
    readonly Engine.Workers.WorkerPool _workerPool;
    readonly Lazy<SessionList> _sessionList;

    public UserChangeListener(
        AlertProcessor alertProcessor,
        LicenseStatusTracker licenseStatusTracker,
        PrincipalSecurityStore permissionsCache,
        SystemSettings settings,
        DocumentStore documentStore,
        OpenIdConnectIdentityMap identityMap,
        Engine.Workers.WorkerPool workerPool,
        Lazy<SessionList> sessionList)
    {
        _alertProcessor = alertProcessor ?? throw new ArgumentNullException(nameof(alertProcessor));
        _licenseStatusTracker = licenseStatusTracker ?? throw new ArgumentNullException(nameof(licenseStatusTracker));
        _permissionsCache = permissionsCache ?? throw new ArgumentNullException(nameof(permissionsCache));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _identityMap = identityMap ?? throw new ArgumentNullException(nameof(identityMap));
        _workerPool = workerPool ?? throw new ArgumentNullException(nameof(workerPool));
        _sessionList = sessionList ?? throw new ArgumentNullException(nameof(sessionList));
    }

    /// <summary>
    /// Optional id lists replace the defaults set by CreatePersonalWorkspace; an empty list
    /// replaces them too, while null keeps them.
    /// </summary>
    public void OnCreated(User user, List<string>? workspaceSignalIds = null, List<string>? workspaceQueryIds = null, List<string>? workspaceDashboardIds = null)
    {
        var workspace = Workspace.CreatePersonalWorkspace(user, _settings.Current);

        if (workspaceSignalIds != null)
            workspace.SignalIds = workspaceSignalIds;

        if (workspaceQueryIds != null)
            workspace.QueryIds = workspaceQueryIds;

        if (workspaceDashboardIds != null)
            workspace.DashboardIds = workspaceDashboardIds;

        // Only save a personal workspace if there's at least one library item to include in it.
        if (workspace.SignalIds.Any() || workspace.DashboardIds.Any() || workspace.QueryIds.Any())
        {
            using var session = _documentStore.BeginSession();

            // The workspace returned by Create supplies the Id written into the user's
            // DefaultWorkspaceId preference, and the user is stored again in the same session to
            // save it.
            workspace = session.Create(workspace);
            user.Preferences["DefaultWorkspaceId"] = workspace.Id;
            session.Store(user);
        }

        // Runs whether or not a workspace was saved.
        _licenseStatusTracker.Refresh();
    }

    public void OnUpdated(User user)
    {
        // The whole permission cache is cleared, not just this user's entry.
        _permissionsCache.Clear();

        // Without an Id there is nothing to match sessions or worker jobs against, so those steps
        // are skipped.
        if (user.Id != null)
        {
            if (user.IsDeactivated)
            {
                // Deactivation signs the user out everywhere at once rather than waiting for the
                // sessions to expire.
                var revoked = _sessionList.Value.RevokeAllForUser(user.Id);
                if (revoked > 0)
                {
                    Log.Information("Revoked {SessionCount} sessions for deactivated user {UserId}", revoked, user.Id);
                }
            }

            _workerPool.CancelBelongingTo(user.Id);
        }

        _alertProcessor.UpdateActiveAlerts(user);
        _identityMap.Invalidate(user);
    }

    /// <summary>
    /// Unlike OnUpdated, sessions are revoked whenever the user has an Id, and alerts are updated
    /// only in that case.
    /// </summary>
    public void OnRemoved(User user)
    {
        _permissionsCache.Clear();
        _licenseStatusTracker.Refresh();
        _identityMap.Invalidate(user);

        if (user.Id != null)
        {
            var revoked = _sessionList.Value.RevokeAllForUser(user.Id);
            if (revoked > 0)
            {
                Log.Information("Revoked {SessionCount} sessions for removed user {UserId}", revoked, user.Id);
            }

            _workerPool.CancelBelongingTo(user.Id);
            _alertProcessor.UpdateActiveAlerts(user);
        }
    }
}
