/*
 * Caches which stored user each OpenID Connect unique identifier belongs to, so repeat requests
 * can load the user by id instead of scanning every user. TryGetUser reads the cache under the
 * lock; on a miss it scans users for the configured provider and unique id and records any match.
 * Invalidate clears the whole cache.
 */
using System.Security.Claims;
using Seq.Data.Users;
using Seq.Features.Settings;
using Seq.Metastore;

namespace Seq.Features.Users.OpenIdConnect;

class OpenIdConnectIdentityMap
{
    readonly DocumentStore _documentStore;
    readonly SystemSettings _settings;
    readonly Lock _sync = new();
    /// <summary>
    /// Maps a unique-identifier claim value to a user Id; every access holds _sync.
    /// </summary>
    readonly Dictionary<string, string> _uniqueIdentifierToUserId = [];

    public OpenIdConnectIdentityMap(DocumentStore documentStore, SystemSettings settings)
    {
        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public bool TryGetUser(ClaimsPrincipal claimsPrincipal, out User? user)
    {
        if (!claimsPrincipal.Identity!.IsAuthenticated)
        {
            user = null;
            return false;
        }

        // The profile is taken from the currently configured provider, and a value that isn't a
        // known OpenID Connect provider throws rather than returning false.
        if (!OpenIdConnectAuthenticator.TryGetProviderProfile(_settings.Current.AuthenticationProvider, out var providerProfile))
            throw new InvalidOperationException("Provider profile not found.");

        var uniqueIdentifier = providerProfile.FindUniqueIdClaim(claimsPrincipal);
        if (uniqueIdentifier == null)
            throw new ArgumentException("The `ClaimsPrincipal` has no `NameIdentifier` (or unique identifier) claim.");

        // Read lock
        string? existingUserId;
        using (_sync.EnterScope())
        {
            _uniqueIdentifierToUserId.TryGetValue(uniqueIdentifier, out existingUserId);
        }

        using var session = _documentStore.BeginSession();

        // A cache hit returns whatever TryLoad reports, with no fallback scan.
        if (existingUserId != null)
            return session.TryLoad(existingUserId, out user);

        // Write lock
        using var scope = _sync.EnterScope();

        // FirstOrDefault takes the first match if several users share the provider and unique id,
        // where the authenticator's SingleOrDefault would throw.
        user = session
            .LoadAll<User>()
            .FirstOrDefault(u => u.AuthProvider == _settings.Current.AuthenticationProvider && u.AuthProviderUniqueId == uniqueIdentifier);

        if (user == null) return false;

        // TryAdd leaves any entry that is already present for this identifier unchanged.
        _uniqueIdentifierToUserId.TryAdd(uniqueIdentifier, user.Id);
        return true;
    }

    public void Invalidate(User user)
    {
        // Invalidate all
        Invalidate();
    }

    public void Invalidate()
    {
        using var scope = _sync.EnterScope();
        _uniqueIdentifierToUserId.Clear();
    }
}
