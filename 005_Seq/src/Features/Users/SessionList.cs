/*
 * Keeps signed-in sessions in an in-memory dictionary keyed by plaintext session token. The
 * dictionary is mirrored by AuthSession documents in the document store, which hold only the
 * encrypted token. The constructor rebuilds the dictionary by decrypting each stored session.
 * Methods that start, revoke or clean up sessions change both the dictionary and the store while
 * holding _sync. Lookups read only the dictionary and apply absolute expiry, idle expiry and the
 * CSRF check. Expired entries are removed only by starting a session or by explicit cleanup;
 * lookups just refuse them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Seq.Config;
using Seq.Data;
using Seq.Data.Users;
using Seq.Diagnostics;
using Seq.Engine.Time;
using Seq.Features.Encryption;
using Seq.Features.Licensing;
using Seq.Metastore;
using Seq.Util;
using Seq.Util.Cryptography;
using Seq.Web;
using Seq.Web.Host;
using Serilog;

namespace Seq.Features.Users;

sealed class SessionList
{
    /// <summary>
    /// 365 * 10 gives 3650 days, leap days ignored.
    /// </summary>
    public static TimeSpan DefaultSessionExpiry { get; } = TimeSpan.FromDays(365 * 10);

    /// <summary>
    /// Length of both the session token and the CSRF token generated by Nonce.Generate.
    /// </summary>
    const int TokenCharacterLength = 40;

    readonly Lock _sync = new();
    readonly DocumentStore _documentStore;
    /// <summary>
    /// Set only when IdleSessionExpirySeconds is positive; null disables idle expiry, leaving only
    /// each session's absolute expiry.
    /// </summary>
    readonly TimeSpan? _idleTimeout;
    readonly SeqApiConfig _apiConfig;
    readonly ISubscriptionStatus _licenseStatusTracker;
    readonly IPortableEncryption _encryption;
    readonly IClock _clock;
    /// <summary>
    /// Keyed by decrypted token, so a presented token is looked up without decrypting anything;
    /// each value wraps the AuthSession document plus its last-interaction time.
    /// </summary>
    readonly Dictionary<string, SessionListEntry> _cache = new ();

    public SessionList(DocumentStore documentStore, HostingConfiguration hostingConfiguration, SeqApiConfig apiConfig, ISubscriptionStatus licenseStatusTracker, IPortableEncryption encryption, IClock clock)
    {
        if (hostingConfiguration == null)
            throw new ArgumentNullException(nameof(hostingConfiguration));

        _documentStore = documentStore ?? throw new ArgumentNullException(nameof(documentStore));
        _apiConfig = apiConfig ?? throw new ArgumentNullException(nameof(apiConfig));
        _licenseStatusTracker = licenseStatusTracker ?? throw new ArgumentNullException(nameof(licenseStatusTracker));
        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));

        if (_apiConfig.IdleSessionExpirySeconds is > 0)
            _idleTimeout = TimeSpan.FromSeconds(_apiConfig.IdleSessionExpirySeconds.Value);

        // The instance name makes cookie names distinct per instance, with spaces turned into
        // hyphens: instance "Prod East" gives Seq-Session-Prod-East.
        AuthCookieName = "Seq-Session";
        if (!string.IsNullOrWhiteSpace(hostingConfiguration.InstanceName))
            AuthCookieName += "-" + hostingConfiguration.InstanceName.Replace(" ", "-");

        CsrfTokenLocalStorageName = "SEQ_CSRF_TOKEN";
        if (!String.IsNullOrEmpty(hostingConfiguration.InstanceName))
        {
            // For instance "Prod East" this gives SEQ_CSRF_TOKEN_Prod_East.
            CsrfTokenLocalStorageName += "_" + hostingConfiguration.InstanceName.Replace(" ", "_");
        }

        try
        {
            using (var session = _documentStore.BeginSession())
            {
                foreach (var authSession in session.LoadAll<AuthSession>())
                {
                    var decryptedToken = _encryption.Decrypt(authSession.Token);
                    // Each loaded session's idle timer restarts from the current time, because no
                    // earlier interaction time is passed in.
                    var sessionListEntry = new SessionListEntry(authSession, _clock.UtcNow, _clock);
                    // Add throws on a duplicate decrypted token, which ends up in the catch below
                    // just like a decryption failure.
                    _cache.Add(decryptedToken, sessionListEntry);
                }
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "Failed when loading user sessions; this may be due to changes in secret key configuration; clearing session list and continuing");
            // Clear deletes every stored AuthSession and empties the cache, so after a load
            // failure every user must sign in again.
            Clear();
        }
    }

    public string AuthCookieName { get; }

    // https://cheatsheetseries.owasp.org/cheatsheets/Cross-Site_Request_Forgery_Prevention_Cheat_Sheet.html#storing-the-csrf-token-in-the-dom
    // store the csrf token in the browser localstorage, but make
    // it specific to this seq node.
    public string CsrfTokenLocalStorageName { get; }

    /// <summary>
    /// Creates and persists a session and returns the document along with the plaintext token,
    /// which is stored only in encrypted form.
    /// </summary>
    public void StartSession(
        string userId,
        TimeSpan expiry,
        bool requiresOidc,
        out AuthSession startedSession,
        out string startedSessionToken)
    {
        // If `HardSessionExpirySeconds` is configured, it takes precedence over `expiry` and is used
        // as the upper bound on the session lifetime, regardless of incoming activity:
        var actualExpiry =
            _apiConfig.HardSessionExpirySeconds.HasValue
                ? TimeSpan.FromSeconds(_apiConfig.HardSessionExpirySeconds.Value)
                : expiry;

        startedSessionToken = Nonce.Generate(TokenCharacterLength);
        var csrfToken = Nonce.Generate(TokenCharacterLength);
        // ExpiresAtUtc is now plus actualExpiry. With HardSessionExpirySeconds 3600 and a
        // requested expiry of 7 days, the session ends one hour from now whatever the activity.
        startedSession = new AuthSession(
            userId,
            _clock.UtcNow.Add(actualExpiry),
            _encryption.Encrypt(startedSessionToken),
            csrfToken,
            requiresOidc
        );

        // The lock is taken only after the tokens are generated and encrypted, which keeps that
        // work outside it.
        using (_sync.EnterScope())
        using (var session = _documentStore.BeginSession())
        {
            // This subscription is "built-in", but we still need to ensure that only a single user can
            // sign in at a time.
            if (_licenseStatusTracker.IsComplimentarySingleUser)
            {
                // Under a single-user subscription every earlier session is deleted, signing out
                // whoever was signed in; ToList copies the entries so the dictionary can change
                // during the loop.
                foreach (var previous in _cache.ToList())
                {
                    _cache.Remove(previous.Key);
                    session.Remove<AuthSession>(previous.Value.Id);
                }
            }

            session.Create(startedSession);
            // The new entry's idle clock starts now.
            _cache.Add(startedSessionToken, new SessionListEntry(startedSession, _clock.UtcNow, _clock));

            // opportunistically clean up any old ones:
            foreach (var session2 in _cache
                .ToList()
                .Where(session2 => session2.Value.IsExpired(_idleTimeout)))
            {
                // Sessions past their absolute or idle expiry are removed from both the store and
                // the cache.
                session.Remove<AuthSession>(session2.Value.Id);
                _cache.Remove(session2.Key);
            }
        }
    }

    /// <summary>
    /// Resolves a presented token to its user. It fails for a missing CSRF token, an unknown or
    /// expired session, or a presented CSRF token that doesn't match. Unnecessary skips the CSRF
    /// comparison, and any other state throws.
    /// </summary>
    public bool TryGetSession(
        string token,
        (CsrfTokenState, string?) csrfToken,
        bool extendLifetime,
        [NotNullWhen(true)] out bool? requiresOidc,
        [NotNullWhen(true)] out string? userId)
    {
        var (state, presentedCsrfToken) = csrfToken;

        using (_sync.EnterScope())
        {
            // A missing CSRF token fails even for a valid session token; this is checked first so no
            // session lookup or lifetime extension happens.
            if (state == CsrfTokenState.Missing)
            {
                // The csrf check has to come here, where we know the state of the session for
                // AcceptsCrossSiteRequests
                userId = default;
                requiresOidc = default;
                return false;
            }

            // Expired sessions are refused here but left in place for later cleanup.
            if (!_cache.TryGetValue(token, out var activeSession) || activeSession.IsExpired(_idleTimeout))
            {
                userId = default;
                requiresOidc = default;
                return false;
            }

            if (state == CsrfTokenState.Presented)
            {
                if (String.IsNullOrWhiteSpace(presentedCsrfToken) || !activeSession.MatchesCsrfToken(presentedCsrfToken))
                {
                    userId = default;
                    requiresOidc = default;
                    return false;
                }
            }
            else if (state != CsrfTokenState.Unnecessary)
            {
                throw new UnreachableBranchException();
            }

            // Reached only on success; Active(true) resets the idle timer but leaves the absolute
            // ExpiresAtUtc unchanged.
            var authSession = activeSession.Active(extendLifetime);
            userId = authSession.UserId;
            requiresOidc = authSession.RequiresOidc;
            return true;
        }
    }

    /// <summary>
    /// Removes one session by plaintext token from the store and the cache and reports its owner.
    /// An unknown token returns false without opening a store session. An expired session that
    /// hasn't been cleaned up can still be revoked.
    /// </summary>
    public bool Revoke(string token, [NotNullWhen(true)] out string? revokedSessionUserId)
    {
        using (_sync.EnterScope())
        {
            if (_cache.TryGetValue(token, out var activeSession))
            {
                using (var session = _documentStore.BeginSession())
                {
                    session.Remove<AuthSession>(activeSession.Id);
                    _cache.Remove(token);
                }

                revokedSessionUserId = activeSession.Active(false).UserId;
                return true;
            }
        }

        revokedSessionUserId = null;
        return false;
    }

    /// <summary>
    /// Returns how many sessions were removed; when none match, no store session is opened. Matches
    /// include sessions that have expired but not yet been cleaned up.
    /// </summary>
    public int RevokeAllForUser(string userId)
    {
        if (userId == null) throw new ArgumentNullException(nameof(userId));

        using (_sync.EnterScope())
        {
            var sessions = _cache
                .Where(session => session.Value.Active(false).UserId == userId)
                .ToList();

            if (sessions.Count == 0)
                return 0;

            using var session = _documentStore.BeginSession();
            foreach (var (key, value) in sessions)
            {
                session.Remove<AuthSession>(value.Id);
                _cache.Remove(key);
            }

            return sessions.Count;
        }
    }

    /// <summary>
    /// Removes any sessions that have expired without also cycling the session cache.
    /// </summary>
    public void CleanupExpiredSessions()
    {
        // Ids are collected under the lock and deleted from the store after it is released, so
        // store writes don't hold the lock.
        var expiredSessionIds = new List<string>();

        using (_sync.EnterScope())
        {
            foreach (var session in _cache
                .ToList()
                .Where(session => session.Value.IsExpired(_idleTimeout)))
            {
                _cache.Remove(session.Key);
                expiredSessionIds.Add(session.Value.Id);
            }
        }

        if (expiredSessionIds.Count == 0)
            return;

        using var metadataSession = _documentStore.BeginSession();
        foreach (var id in expiredSessionIds)
            metadataSession.Remove<AuthSession>(id);
    }

    /// <summary>
    /// Clear all authentication associations.
    /// </summary>
    public void Clear()
    {
        using (_sync.EnterScope())
        using (var session = _documentStore.BeginSession())
        {
            // Enumerates the store rather than the cache, so stored sessions absent from the
            // cache, such as ones that failed to load, are deleted too.
            foreach (var (id, _) in session.UnsafeEnumerate<AuthSession>().ToList())
            {
                session.Remove<AuthSession>(id);
            }

            _cache.Clear();
        }
    }
}
