/*
 * Resolves an authenticated OpenID Connect ClaimsPrincipal to a stored User through the current
 * provider profile's unique-id claim. It caches unique id to user id so later requests load by id
 * in a fresh session. Cache misses scan all users under the lock and record the match, and
 * Invalidate clears the whole cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Data.Users;
using Seq.Server.Features.Settings;
using Seq.Metastore;
using System.Security.Claims;
using System.Threading;

namespace Seq.Server.Features.Users.OpenIdConnect;

class OpenIdConnectIdentityMap
{
    readonly DocumentStore _documentStore;
    readonly SystemSettings _settings;
    readonly Lock _sync = new();
    /// <summary>
    /// Maps unique-identifier claim values to user ids, and every access holds _sync.
    /// </summary>
    readonly Dictionary<string, string> _uniqueIdentifierToUserId = new();

    public OpenIdConnectIdentityMap(DocumentStore documentStore, SystemSettings settings)
    {
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public bool TryGetUser(ClaimsPrincipal claimsPrincipal, out User? user)
    {
        // An unauthenticated principal returns false before any settings or claims are read.
        if (!claimsPrincipal.Identity.IsAuthenticated)
        {
            user = null;
            return false;
        }

        if (!OpenIdConnectAuthenticator.TryGetProviderProfile(_settings.Current.AuthenticationProvider!, out var providerProfile))
            throw new InvalidOperationException("Provider profile not found.");

        var uniqueIdentifier = providerProfile.FindUniqueIdClaim(claimsPrincipal);
        if (uniqueIdentifier == null)
            throw new ArgumentException("The `ClaimsPrincipal` has no `NameIdentifier` (or unique identifier) claim.");

        string? userId;
        lock (_sync) _uniqueIdentifierToUserId.TryGetValue(uniqueIdentifier, out userId);

        using var session = _documentStore.BeginSession();

        // On a cache hit the TryLoad result is returned; if that user no longer loads, false is
        // returned and the entry stays until Invalidate.
        if (userId != null)
            return session.TryLoad(userId, out user);

        // The scan and the add share the lock, so concurrent misses do not race, and TryAdd leaves
        // an existing entry unchanged.
        lock (_sync)
        {
            user = session.LoadAll<User>()
                .FirstOrDefault(u => u.AuthProvider == _settings.Current.AuthenticationProvider &&
                    u.AuthProviderUniqueId == uniqueIdentifier);

            if (user == null)
                return false;

            _uniqueIdentifierToUserId.TryAdd(uniqueIdentifier, user.Id);

            return true;
        }
    }

    public void Invalidate(User user)
    {
        // The user argument is not used; the whole cache is cleared.
        Invalidate();
    }

    public void Invalidate()
    {
        lock (_sync)
            _uniqueIdentifierToUserId.Clear();
    }
}
