/*
 * Serves the SCIM Users endpoints, converting `User` documents into SCIM resources for responses
 * and applying incoming resources back onto documents. Create, update, patch and delete each pass
 * a privilege escalation check. A Forbidden from that check becomes a SCIM error with guidance,
 * raised before anything is audited or stored. The store or removal step is then wrapped in an
 * audit operation. PATCH edits the current resource form of the user and then shares the PUT path
 * through `ApplyUpdate`. Id lookups reject ids lacking the user prefix and record them as possible
 * probing.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Seq.Data.Users;
using Seq.Features.Audit;
using Seq.Features.Scim.Filters;
using Seq.Features.Settings;
using Seq.Features.Users;
using Seq.Metastore.Documents;
using Seq.Metastore.Serialization;
using Seq.Web.Scim.Model;
using Seq.Web.Security;

namespace Seq.Web.Scim;

/// <summary>
/// Handles SCIM `Users` operations. The user record is Seq's own identity surface; this controller
/// translates between it and the SCIM `User` resource, and its operations are subject to ordinary
/// license and access control checks.
/// </summary>
[Route("scim/v2/Users"), SeqApiController(NoResourceGroup = true)]
sealed class ScimUsersController : ScimController
{
    /// <summary>
    /// Lazy, so only the actions that use these resolve them.
    /// </summary>
    readonly Lazy<UserAllocator> _allocator;
    readonly Lazy<UserChangeListener> _changeListener;

    public ScimUsersController(
        Lazy<SystemSettings> settings,
        Lazy<UserAllocator> allocator,
        Lazy<UserChangeListener> changeListener) : base(settings)
    {
        _allocator = allocator;
        _changeListener = changeListener;
    }

    [HttpGet, Route("")]
    [Demand(Data.Security.Permission.Organization)]
    public IActionResult GetMany()
    {
        // Ordinal ordering by id keeps pages stable between requests that use different
        // `startIndex` values.
        IEnumerable<User> users = DocumentSession.LoadAll<User>()
            .OrderBy(u => u.Id, StringComparer.Ordinal);

        if (Request.Query.TryGetValue("filter", out var filters))
        {
            if (filters.Count != 1)
            {
                throw new ScimException(HttpStatusCode.BadRequest, "invalidFilter",
                    "At most one `filter` query parameter may be specified.");
            }

            // A null parameter value is parsed as an empty filter string.
            users = users.Where(ScimFilterParser.ParseUserFilter(filters[0] ?? ""));
        }

        var resolved = users.ToList();

        // `startIndex` is 1-based; a missing, zero or negative value becomes 1.
        var startIndex = Math.Max(1, IntQuery("startIndex") ?? 1);
        var count = IntQuery("count");
        if (count > ScimConstants.MaxPageSize)
            Log.Debug("Reducing the requested SCIM page size {RequestedCount} to {MaxPageSize}", count, ScimConstants.MaxPageSize);
        // An omitted count means `MaxPageSize`, a negative count gives an empty page, and anything
        // larger is clamped to `MaxPageSize`.
        var pageSize = Math.Clamp(count ?? ScimConstants.MaxPageSize, 0, ScimConstants.MaxPageSize);

        var applicationBaseUrl = GetApplicationBaseUrl();
        // Example: with 25 matching users, `startIndex` 21 and a page size of 10, this skips 20
        // and takes 5.
        var page = resolved
            .Skip(startIndex - 1)
            .Take(pageSize)
            .Select(u => (object)ScimUserMapper.ToResource(u, applicationBaseUrl))
            .ToList();

        // `TotalResults` counts every filtered user, while `ItemsPerPage` counts only this page,
        // for example 25 and 5.
        return ScimJson(new ScimListResponse
        {
            TotalResults = resolved.Count,
            StartIndex = startIndex,
            ItemsPerPage = page.Count,
            Resources = page,
        });
    }

    [HttpGet, Route("{id}")]
    [Demand(Data.Security.Permission.Organization)]
    public IActionResult GetSingle(string id)
    {
        var user = LoadUser(id, "load");
        return ScimJson(ScimUserMapper.ToResource(user, GetApplicationBaseUrl()));
    }

    [HttpPost, Route("")]
    [Demand(Data.Security.Permission.Organization, Verify = "No principal can create a user with permissions that it does not itself have.")]
    [WeakenCsrfContentTypeRestriction]
    public async Task<IActionResult> Create()
    {
        var resource = await ReadScimBodyAsync<ScimUserResource>();

        // Trimming before the empty check means a whitespace-only name is rejected. The trimmed
        // name is also what is stored.
        var userName = resource.UserName?.Trim();
        if (string.IsNullOrEmpty(userName))
        {
            throw new ScimException(HttpStatusCode.BadRequest, "invalidValue", "A userName is required.");
        }

        // The comparison ignores case, so `Alice` conflicts with an existing `alice`.
        if (DocumentSession.LoadAll<User>().Any(u => userName.Equals(u.Username, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ScimException(HttpStatusCode.Conflict, "uniqueness", $"A user with the userName `{userName}` already exists.");
        }

        var userDocument = _allocator.Value.Allocate(userName, DocumentSession);
        // The id is assigned before the escalation check and the audit, so both see the final
        // identity.
        userDocument.Id = DocumentSession.NewId<User>();

        // Applying the supplied resource is deferred to inside `InvokeWithPrivilegeEscalationCheck`'s
        // mutation delegate, so that a `Forbidden` response is raised both before the operation is
        // audited and before any state is changed.
        try
        {
            // Defaults are applied first and the supplied resource second, so supplied values
            // override the new-user defaults.
            InvokeWithPrivilegeEscalationCheck(EscalationPoint.Create, userDocument, () =>
            {
                NewUserDefaults.Apply(userDocument, Settings.Value.Current);
                ScimUserMapper.ApplyToDocument(resource, userDocument, DocumentSession);
            });
        }
        catch (BadRequestException f) when (f.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new ScimException(HttpStatusCode.Forbidden,
                detail: "To create users, the provisioning API key must hold every permission granted by " +
                        "the configured new-user default roles, in addition to `Organization`. Generate a " +
                        "token from the SCIM settings page in Seq, or extend the API key's permissions.");
        }

        // The audit begins only after the check has passed, so its username and role ids reflect
        // the applied resource.
        using var op = AuditOperation.Begin(AuditLog, CurrentPrincipal, "User", "Create",
            add => add("Entity", userDocument, true),
            "Provisioning user {Username} with id {UserId} in roles {RoleIds} via SCIM",
            userDocument.Username, userDocument.Id, userDocument.RoleIds);

        try
        {
            // On failure the audit operation is marked failed and the exception rethrown; the
            // change listener is then never told.
            DocumentSession.Store(userDocument);
        }
        catch (Exception exc)
        {
            op.Fail(exc, "User creation failed");
            throw;
        }

        op.Complete("User created");

        // The listener hears of the user only after it is stored and the audit is completed.
        _changeListener.Value.OnCreated(userDocument);

        var created = ScimUserMapper.ToResource(userDocument, GetApplicationBaseUrl());
        // The response is 201, with a `Location` header taken from the mapped resource's
        // `Meta.Location`.
        return ScimJson(created)
            .SetStatusCode(HttpStatusCode.Created)
            .SetHeader("Location", created.Meta.Location);
    }

    [HttpPut, Route("{id}")]
    [Demand(Data.Security.Permission.Organization, Verify = "No principal can modify a user without holding all permissions held by the target user.")]
    public async Task<IActionResult> Update(string id)
    {
        var resource = await ReadScimBodyAsync<ScimUserResource>();
        var user = LoadUser(id, "update");

        // A body without an `id` is accepted; only a differing id is audited and rejected.
        if (resource.Id != null && resource.Id != user.Id)
        {
            AuditOperation.Record(AuditLog, CurrentPrincipal,
                "Integrity", "ApiMisuse",
                "Potential probing; SCIM request by {CurrentPrincipal} to update a user with mismatched id",
                CurrentPrincipal);
            throw new ScimException(HttpStatusCode.BadRequest, "invalidValue", "The `id` of the supplied resource does not match the resource being updated.");
        }

        return ApplyUpdate(user, resource);
    }

    [HttpPatch, Route("{id}")]
    [Demand(Data.Security.Permission.Organization, Verify = "No principal can modify a user without holding all permissions held by the target user.")]
    public async Task<IActionResult> Patch(string id)
    {
        var patch = await ReadScimBodyAsync<ScimPatchRequest>();
        var user = LoadUser(id, "update");
        // Operations are applied to the resource form of the stored user, so attributes the patch
        // leaves alone keep their stored values when `ApplyUpdate` maps the result back.
        var resource = ScimUserMapper.ToResource(user, GetApplicationBaseUrl());

        ScimPatchInterpreter.Apply(patch, resource);
        return ApplyUpdate(user, resource);
    }

    [HttpDelete, Route("{id}")]
    [Demand(Data.Security.Permission.Organization, Verify = "No principal can remove a user without holding all permissions held by the target user.")]
    public IActionResult Delete(string id)
    {
        var user = LoadUser(id, "remove");

        // Refuses to remove the user on whose behalf the requesting API key acts.
        if (CurrentPrincipal.OnBehalfOfUserId == user.Id)
        {
            throw new ScimException(HttpStatusCode.BadRequest,
                detail: "The account that owns the requesting API key cannot be removed via SCIM.");
        }

        try
        {
            // The empty delegate means only the permission comparison matters here; nothing is
            // changed.
            InvokeWithPrivilegeEscalationCheck(EscalationPoint.Remove, user, () => { });
        }
        catch (BadRequestException b) when (b.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new ScimException(HttpStatusCode.Forbidden,
                detail: "To remove this user, the provisioning API key must hold every permission granted by the " +
                        "user's roles, in addition to `Organization`. Extend the API key's permissions, or " +
                        "manage the user directly in Seq.");
        }

        var deletion = new Data.DeletionPlan(DocumentSession, ComponentContext);
        // Planning can refuse the removal with a message, which is returned as a 400 before any
        // audit starts.
        if (!deletion.TryScheduleRemove(user, out var error))
        {
            throw new ScimException(HttpStatusCode.BadRequest, detail: error);
        }

        using var op = AuditOperation.Begin(AuditLog, CurrentPrincipal, "User", "Remove",
            add => add("Entity", user, true),
            "Removing user {Username} with id {UserId} via SCIM",
            user.Username, user.Id);

        try
        {
            deletion.Apply();
        }
        catch (Exception exc)
        {
            op.Fail(exc, "User removal failed");
            throw;
        }

        op.Complete("User removed");
        return new Response(HttpStatusCode.NoContent);
    }

    IActionResult ApplyUpdate(User user, ScimUserResource resource)
    {
        // Blocks self-deactivation only as a transition; if the owning user is already
        // deactivated, the request goes on.
        if (resource.Active == false && !user.IsDeactivated && CurrentPrincipal.OnBehalfOfUserId == user.Id)
        {
            throw new ScimException(HttpStatusCode.BadRequest, "mutability",
                "The account that owns the requesting API key cannot deactivate itself.");
        }

        var wasDeactivated = user.IsDeactivated;
        // `Active` false deactivates and true reactivates, while an absent `Active` keeps the
        // current state.
        var isDeactivated = resource.Active == false || (resource.Active == null && wasDeactivated);

        // The clone is taken before mapping mutates `user`, giving the `EntityBefore` snapshot; it
        // is skipped when auditing is off.
        var before = AuditLog.IsEnabled ? DocumentSerializer.Clone(user) : null;
        // Begun before the check, so a failure in the check or the mapping can be recorded as
        // abandoned or failed against it.
        using var stateChange = BeginStateChangeAudit(wasDeactivated, isDeactivated, user);

        try
        {
            InvokeWithPrivilegeEscalationCheck(EscalationPoint.Update, user, () =>
            {
                ScimUserMapper.ApplyToDocument(resource, user, DocumentSession);
            });
        }
        catch (BadRequestException b) when (b.StatusCode == HttpStatusCode.Forbidden)
        {
            // A Forbidden from the check is recorded as abandoned, then reported with guidance.
            stateChange.Abandon(b, isDeactivated ? "User was not deactivated" : "User was not reactivated");
            throw new ScimException(HttpStatusCode.Forbidden,
                detail: "To modify this user, the provisioning API key must hold every permission granted by the " +
                        "user's roles, in addition to `Organization`. Extend the API key's permissions, or " +
                        "manage the user directly in Seq.");
        }
        catch (Exception exc) when (AuditOperation.ShouldAbandon(exc))
        {
            // `ShouldAbandon` decides which exceptions count as abandoned rather than failed; the
            // rest fall to the next clause.
            stateChange.Abandon(exc, isDeactivated ? "User was not deactivated" : "User was not reactivated");
            throw;
        }
        catch (Exception exc)
        {
            stateChange.Fail(exc, isDeactivated ? "Could not deactivate user" : "Could not reactivate user");
            throw;
        }

        // The update audit begins only after the check and mapping succeed. `AuditOperation.None`
        // stands in when auditing is disabled.
        using var op = AuditLog.IsEnabled
            ? AuditOperation.Begin(AuditLog, CurrentPrincipal, "User", "Update",
                add => { add("EntityBefore", before, true); add("EntityAfter", user, true); },
                "Updating user with id {UserId} via SCIM",
                user.Id)
            : AuditOperation.None;

        try
        {
            // A failed store is recorded on both the state-change and the update operations before
            // rethrowing.
            DocumentSession.Store(user);
        }
        catch (Exception exc) when (AuditOperation.ShouldAbandon(exc))
        {
            stateChange.Abandon(exc, isDeactivated ? "User was not deactivated" : "User was not reactivated");
            op.Abandon(exc, "User was not updated");
            throw;
        }
        catch (Exception exc)
        {
            stateChange.Fail(exc, "User state change failed");
            op.Fail(exc, "User update failed");
            throw;
        }

        // When `Active` leaves the state unchanged, `stateChange` is `AuditOperation.None`, and
        // the deactivate or reactivate message applies only to real transitions.
        stateChange.Complete(isDeactivated ? "User deactivated" : "User reactivated");
        op.Complete("User updated");

        _changeListener.Value.OnUpdated(user);

        return ScimJson(ScimUserMapper.ToResource(user, GetApplicationBaseUrl()));
    }

    AuditOperation BeginStateChangeAudit(bool wasDeactivated, bool isDeactivated, User user)
    {
        // Example: `Active` true on a user who is already active returns `None`.
        if (isDeactivated == wasDeactivated)
        {
            return AuditOperation.None;
        }

        return AuditOperation.Begin(AuditLog, CurrentPrincipal, "User",
            isDeactivated ? "Deactivate" : "Reactivate",
            isDeactivated ? "Deactivating user {Username} with id {UserId} via SCIM"
                : "Reactivating user {Username} with id {UserId} via SCIM",
            user.Username, user.Id);
    }

    User LoadUser(string id, string action)
    {
        // The trimmed id is used for the lookup, but messages echo the id as received.
        var requestedId = id.Trim();
        // A non-empty id without the user prefix is audited and gets the same 404 as an absent
        // user. An empty id skips the audit.
        if (requestedId.Length != 0 && !requestedId.StartsWith(MetastoreDocument.GetIdPrefix<User>(), StringComparison.Ordinal))
        {
            // Could be an attempt to probe a blocked entity.
            AuditOperation.Record(AuditLog, CurrentPrincipal,
                "Integrity", "ApiMisuse",
                "Attempt by {CurrentPrincipal} via SCIM to {Action} {RequestedId} as a/an {EntityType}",
                CurrentPrincipal, action, id, "User");
            throw new ScimException(HttpStatusCode.NotFound, detail: $"User `{id}` was not found.");
        }

        // An empty or unknown id gives 404 without loading anything.
        if (requestedId.Length == 0 || !DocumentSession.TryLoad(requestedId, out User? loaded))
        {
            throw new ScimException(HttpStatusCode.NotFound, detail: $"User `{id}` was not found.");
        }

        return loaded;
    }
}
