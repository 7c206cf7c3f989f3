/*
 * Carries out follow-up work after a user is created, updated or removed. OnCreated may save a
 * personal workspace in its own document session, point the user's DefaultWorkspaceId preference
 * at it, and then refresh the license status. OnUpdated and OnRemoved clear the permissions cache,
 * invalidate the user's identity-map entry and cancel worker-pool work for the user's Id. Update
 * also refreshes the user's active alerts, while removal refreshes the license status instead.
 * OpenIdConnectAuthenticator calls these methods after it has stored the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Data;
using Seq.Data.Users;
using Seq.Data.Workspaces;
using Seq.Engine.Workers;
using Seq.Metastore;
using Seq.Server.Features.Alerting;
using Seq.Server.Features.Licensing;
using Seq.Server.Features.Security;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users.OpenIdConnect;

namespace Seq.Server.Features.Users;

class UserChangeListener
{
    readonly AlertProcessor _alertProcessor;
    readonly LicenseStatusTracker _licenseStatusTracker;
    readonly PrincipalSecurityStore _permissionsCache;
    readonly SystemSettings _settings;
    readonly DocumentStore _documentStore;
    readonly OpenIdConnectIdentityMap _identityMap;

    readonly WorkerPool _workerPool;

    public UserChangeListener(AlertProcessor alertProcessor, LicenseStatusTracker licenseStatusTracker, PrincipalSecurityStore permissionsCache, SystemSettings settings, DocumentStore documentStore, OpenIdConnectIdentityMap identityMap, WorkerPool workerPool)
    {
        _alertProcessor = alertProcessor ?? throw new ArgumentNullException(nameof(alertProcessor));
        _licenseStatusTracker = licenseStatusTracker ?? throw new ArgumentNullException(nameof(licenseStatusTracker));
        _permissionsCache = permissionsCache ?? throw new ArgumentNullException(nameof(permissionsCache));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _identityMap = identityMap ?? throw new ArgumentNullException(nameof(identityMap));
        _workerPool = workerPool ?? throw new ArgumentNullException(nameof(workerPool));
    }

    /// <summary>
    /// A null list keeps whatever CreatePersonalWorkspace put in that collection.
    /// </summary>
    public void OnCreated(
        User user,
        List<string> workspaceSignalIds = null,
        List<string> workspaceQueryIds = null,
        List<string> workspaceDashboardIds = null)
    {
        Workspace personalWorkspace = Workspace.CreatePersonalWorkspace(user, _settings.Current);

        if (workspaceSignalIds != null)
            personalWorkspace.SignalIds = workspaceSignalIds;
        if (workspaceQueryIds != null)
            personalWorkspace.QueryIds = workspaceQueryIds;
        if (workspaceDashboardIds != null)
            personalWorkspace.DashboardIds = workspaceDashboardIds;

        // The personal workspace is only stored when it holds any signals, queries, or dashboards
        if (personalWorkspace.SignalIds.Any() || personalWorkspace.DashboardIds.Any() || personalWorkspace.QueryIds.Any())
        {
            // ReSharper disable once UseAwaitUsing
            using var session = _documentStore.BeginSession();
            
            // Save the workspace and set the user preference for the workspace's document Id
			personalWorkspace = session.Create(personalWorkspace);
			// The Id comes from the result of Create, so the preference names the stored
			// workspace. The user is stored again in this session so that the new preference is
			// saved.
			user.Preferences["DefaultWorkspaceId"] = personalWorkspace.Id;
              
            // Store
            session.Store(user);
        }

        // This runs whether or not a workspace was stored.
        _licenseStatusTracker.Refresh();
    }

    public void OnUpdated(User user)
    {
        _permissionsCache.Clear();
        _alertProcessor.UpdateActiveAlerts(user);
        _identityMap.Invalidate(user);
        // CancelBelongingTo is called only when the user has an Id.
        if (user.Id != null) _workerPool.CancelBelongingTo(user.Id);
    }

    public void OnRemoved(User user)
    {
        // Unlike OnUpdated, removal refreshes the license status and does not touch active alerts.
        _permissionsCache.Clear();
        _licenseStatusTracker.Refresh();
        _identityMap.Invalidate(user);
        if (user.Id != null) _workerPool.CancelBelongingTo(user.Id);
    }
}
