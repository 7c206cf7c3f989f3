/*
 * Resolves and caches each principal's permissions and view filter, keyed by principal id under
 * one lock. HasPermission and IsViewFilterApplied both go through GetPrincipalSecurityInfo, which
 * computes an entry on first use by kind: the public principal, an API key, or a user loaded from
 * the document store. An API key with an owner derives its entry from the owner's, which is cached
 * as well. Entries stay until Clear removes one or all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using Seq.Data.Inputs;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Metastore;

namespace Seq.Features.Security;

class PrincipalSecurityStore
{
    readonly DocumentStore _documents;

    readonly Lock _sync = new();
    /// <summary>
    /// Keys are principal ids; ComputeApiKeyPermissions can also add an entry under an API key
    /// owner's user id.
    /// </summary>
    readonly Dictionary<string, PrincipalSecurityInfo> _permissions = new();

    public PrincipalSecurityStore(DocumentStore documents)
    {
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
    }

    public bool HasPermission(ISeqPrincipal principal, Permission permission)
    {
        return GetPrincipalSecurityInfo(principal).Permissions.HasPermission(permission);
    }

    public bool IsViewFilterApplied(ISeqPrincipal principal, out DescriptiveFilter viewFilter)
    {
        var result = GetPrincipalSecurityInfo(principal).ViewFilter;

        if (result == null)
        {
            // null! satisfies the non-nullable out parameter; viewFilter is meaningful only when
            // true is returned.
            viewFilter = null!;
            return false;
        }

        viewFilter = result;
        return true;
    }

    public void Clear(string? principalId = null)
    {
        using var scope = _sync.EnterScope();

        if (principalId == null)
        {
            _permissions.Clear();
        }
        else
        {
            // Removes only this id's entry; cached API key entries that were built from this owner
            // stay until they are cleared separately.
            _permissions.Remove(principalId);
        }
    }

    PrincipalSecurityInfo GetPrincipalSecurityInfo(ISeqPrincipal principal)
    {
        if (principal == null) throw new ArgumentNullException(nameof(principal));
        if (string.IsNullOrWhiteSpace(principal.Id)) throw new ArgumentException("The principal's id has not been assigned.");

        // The lock is held across the computation, so two threads asking for the same id cannot
        // both compute and Add it.
        using var scope = _sync.EnterScope();

        if (_permissions.TryGetValue(principal.Id, out var existingInfo))
        {
            return existingInfo;
        }

        var info = ComputePrincipalSecurityInfo(principal);
        _permissions.Add(principal.Id, info);

        return info;
    }

    PrincipalSecurityInfo ComputePrincipalSecurityInfo(ISeqPrincipal principal)
    {
        return principal switch
        {
            DefaultPublicPrincipal => new PrincipalSecurityInfo(PrincipalPermissions.Create(), null),
            ApiKey apiKey => ComputeApiKeyPermissions(apiKey.Id),
            User user => ComputeUserPermissions(user.Id),
            _ => throw new SecurityException($"Principal {principal} was of an unrecognized kind.")
        };
    }

    PrincipalSecurityInfo ComputeUserPermissions(string userId)
    {
        using var session = _documents.BeginSession();

        if (!session.TryLoad<User>(userId, out var user) || user.IsDeactivated)
        {
            // A missing or deactivated user gets PrincipalPermissions.Create() with no arguments
            // and no view filter.
            return new PrincipalSecurityInfo(PrincipalPermissions.Create(), null);
        }

        // Permissions are built from every role the user lists, each id loaded through the same
        // session.
        var roles = user.RoleIds.Select(session.Load<Role>).ToArray();
        var permissions = PrincipalPermissions.FromRoles(roles);

        return new PrincipalSecurityInfo(permissions, user.ViewFilter);
    }

    PrincipalSecurityInfo ComputeApiKeyPermissions(string apiKeyId)
    {
        ApiKey? apiKey;

        // The session is disposed before the owner lookup, so ComputeUserPermissions opens its
        // own.
        using (var session = _documents.BeginSession())
        {
            if (!session.TryLoad<ApiKey>(apiKeyId, out apiKey))
            {
                return new PrincipalSecurityInfo(PrincipalPermissions.Create(), null);
            }
        }

        // A key with no owner takes exactly its assigned permissions and has no view filter.
        if (apiKey!.OwnerId == null)
        {
            return new PrincipalSecurityInfo(PrincipalPermissions.Create(apiKey.AssignedPermissions.ToArray()), null);
        }

        PrincipalSecurityInfo ownerInfo;

        // This runs on the thread that already holds _sync from GetPrincipalSecurityInfo; the
        // owner's entry is cached so a later lookup of that user reuses it.
        using (var scope = _sync.EnterScope())
        {
            if (!_permissions.TryGetValue(apiKey.OwnerId, out ownerInfo!))
            {
                ownerInfo = ComputeUserPermissions(apiKey.OwnerId);
                _permissions.Add(apiKey.OwnerId, ownerInfo);
            }
        }

        // The key inherits the owner's view filter, and its permissions come from the owner's
        // through Subset with the key's assigned list.
        var permissions = ownerInfo.Permissions.Subset(apiKey.AssignedPermissions.ToArray());
        return new PrincipalSecurityInfo(permissions, ownerInfo.ViewFilter);
    }
}
