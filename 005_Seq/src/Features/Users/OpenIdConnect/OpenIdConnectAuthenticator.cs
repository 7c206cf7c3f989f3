/*
 * Signs in an identity that an OpenID Connect handler has already authenticated by mapping it to a
 * stored user account. Authenticate first checks that the named provider is the one enabled in the
 * current settings, then gets that provider's profile, which decides which claims give the unique
 * id, the email and whether the email is verified. A user already linked by provider and unique id
 * is returned at once. Otherwise an unlinked account whose username equals the email is linked,
 * or, when automatic provisioning is on, a new account is allocated, linked and stored. Linking
 * and creation are recorded through audit operations and reported to the user change listener, and
 * failures come back as a user-facing error string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using Seq.Data.Users;
using Seq.Features.Audit;
using Seq.Features.Flags;
using Seq.Features.Security;
using Seq.Features.Settings;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Serilog;

namespace Seq.Features.Users.OpenIdConnect;

class OpenIdConnectAuthenticator
{
    /// <summary>
    /// Keys are the provider names as stored in the AuthenticationProvider setting, matched
    /// case-sensitively by the default comparer; any other setting value counts as not an OpenID
    /// Connect provider.
    /// </summary>
    static readonly IReadOnlyDictionary<string, OpenIdConnectProviderProfile> Profiles =
        new Dictionary<string, OpenIdConnectProviderProfile>
        {
            ["OpenID Connect"] = new GenericOpenIdConnectProviderProfile(),
            ["Microsoft Entra ID"] = new EntraIdOpenIdConnectProviderProfile()
        };

    readonly SystemSettings _settings;
    readonly UserChangeListener _userChangeListener;
    readonly IFeatureFlags _featureFlags;

    public OpenIdConnectAuthenticator(SystemSettings settings, UserChangeListener userChangeListener, IFeatureFlags featureFlags)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _userChangeListener = userChangeListener ?? throw new ArgumentNullException(nameof(userChangeListener));
        _featureFlags = featureFlags ?? throw new ArgumentNullException(nameof(featureFlags));
    }

    public static bool IsOpenIdConnectProvider(string? providerName)
    {
        return TryGetProviderProfile(providerName, out _);
    }

    public static bool TryGetProviderProfile(string? providerName, [NotNullWhen(true)] out OpenIdConnectProviderProfile? providerProfile)
    {
        // Null is handled before the lookup because Dictionary.TryGetValue throws on a null key.
        if (providerName == null)
        {
            providerProfile = null;
            return false;
        }

        return Profiles.TryGetValue(providerName, out providerProfile);
    }

    public bool TryGetEnabledProvider([NotNullWhen(true)] out string? providerName)
    {
        // Settings are read on each call, so a provider change takes effect without rebuilding
        // this object; providerName is set only when the configured value is one of the profile
        // keys.
        var currentProvider = _settings.Current.AuthenticationProvider;
        providerName = IsOpenIdConnectProvider(currentProvider) ? currentProvider : null;
        return providerName != null;
    }

    public bool Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, string providerName, DocumentSession documentSession, UserAllocator allocator, ClaimsPrincipal claimsPrincipal, [NotNullWhen(true)] out User? user, [NotNullWhen(false)] out string? error)
    {
        // Both throws mean the caller passed a provider other than the enabled one. The comparison
        // is ordinal, so a name that differs from the setting only in letter case is rejected.
        // Every other outcome is either true with user set and error null, or false with user null
        // and error set.
        if (!TryGetEnabledProvider(out var configuredProviderName) || configuredProviderName != providerName)
            throw new InvalidOperationException($"The provider {providerName} is not an enabled OIDC provider.");

        if (!TryGetProviderProfile(providerName, out var providerProfile))
            throw new InvalidOperationException($"The provider {providerName} profile could not be retrieved.");

        // This method expects to run only after authentication; an unauthenticated principal is
        // logged as an error and gets the generic message.
        if (!claimsPrincipal.Identity!.IsAuthenticated)
        {
            Log.Error("Reached the OpenID Connect authenticator without an authenticated user");
            error = "Authentication failed.";
            user = null;
            return false;
        }

        // The profile picks the claim; the base profile reads ClaimTypes.NameIdentifier unless a
        // subclass overrides it.
        var uniqueIdentifier = providerProfile.FindUniqueIdClaim(claimsPrincipal);
        if (uniqueIdentifier == null)
        {
            Log.Error("The OpenID Connect `ClaimsPrincipal` has no `NameIdentifier` (or unique identifier) claim");
            error = "Authentication failed.";
            user = null;
            return false;
        }

        try
        {
            // Both fields must match exactly. If two users carry the same provider and unique id,
            // SingleOrDefault throws, the outer catch handles it, and sign-in fails with the
            // generic error.
            var existingMatching = documentSession
                .LoadAll<User>()
                .SingleOrDefault(u => u.AuthProvider == providerName && u.AuthProviderUniqueId == uniqueIdentifier);

            if (existingMatching != null)
            {
                // A deactivated linked account ends sign-in here instead of falling through to
                // email matching or provisioning.
                if (existingMatching.IsDeactivated)
                {
                    Log.Information("Identity {UniqueIdentifier} successfully authenticated, but the linked user account {UserId} is deactivated", uniqueIdentifier, existingMatching.Id);
                    error = "No access to this Seq instance has been granted.";
                    user = null;
                    return false;
                }
                
                Log.Debug("Identity {UniqueIdentifier} is already linked to existing user {UserId}", uniqueIdentifier, existingMatching.Id);
                error = null;
                user = existingMatching;
                return true;
            }

            //
            // No permanently (explicitly) linked users were found for the claim identity. Look for existing
            // accounts that match by username, which will have identical email addresses and match by `email`
            // claim.
            //
            
            var email = providerProfile.FindEmailClaim(claimsPrincipal);

            // Both remaining paths, matching by username and allocating a new user, need the
            // email, so a missing or blank one stops here.
            if (string.IsNullOrWhiteSpace(email))
            {
                Log.Warning("Identity {UniqueIdentifier} successfully authenticated, but the identity does not carry the `email` (or equivalent) claim.", uniqueIdentifier);
                error = "To log into Seq, an email address needs to be associated with your identity.";
                user = null;
                return false;
            }

            // Usernames are compared to the email ignoring case, so a username that differs only
            // in letter case still matches. The list can include accounts already linked to other
            // providers.
            var existingByUsername = documentSession
                .LoadAll<User>()
                .Where(u => u.Username.Equals(email, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Only an account with no AuthProvider can be linked. If two unlinked accounts share
            // the username, SingleOrDefault throws and the outer catch reports a generic failure.
            if (existingByUsername.SingleOrDefault(u => u.AuthProvider == null) is { } existingUnlinked)
            {
                // NOTE: it's important to check `IsDeactivated` here. A deactivated user account may still
                // carry the email address, in which case a new user account couldn't be created for it.
                // Therefore the possibility has to be guarded against here.
                if (existingUnlinked.IsDeactivated)
                {
                    Log.Information("Identity {UniqueIdentifier} successfully authenticated, but the matching user account {UserId} is deactivated", uniqueIdentifier, existingUnlinked.Id);
                    error = "No access to this Seq instance has been granted.";
                    user = null;
                    return false;
                }
                
                // The feature flag skips the email_verified check entirely. Otherwise a missing or
                // false claim stops linking, because the email is the only thing tying this
                // identity to the existing account.
                if (_featureFlags.IsEnabled(FeatureFlag.OidcAssumeEmailIsVerified))
                {
                    Log.Information("{Flag} is enabled; assuming claimed email address is verified", FeatureFlag.OidcAssumeEmailIsVerified);
                }
                else if (!providerProfile.IsEmailVerified(claimsPrincipal))
                {
                    Log.Warning("Identity {UniqueIdentifier} successfully authenticated, but the email claim associated with it is not verified.", uniqueIdentifier);
                    error = "To continue logging in, please verify your email address with your identity provider.";
                    user = null;
                    return false;
                }
            
                Log.Information("Linking identity {UniqueIdentifier} to existing user {UserId}", uniqueIdentifier, existingUnlinked.Id);

                // Legacy user account matching; link them
                LinkUser(providerName, existingUnlinked, uniqueIdentifier);

                // The audit operation begins before Store. Exceptions accepted by ShouldAbandon
                // mark it abandoned and all others mark it failed; both are rethrown into the
                // outer catch, which turns them into a false return.
                using var linkOperation = AuditOperation.Begin(auditLog, requestingPrincipal, nameof(User), "AutomaticLinkUser", "Linking identity {UniqueIdentifier} from provider {ProviderName} to existing user {UserId}", uniqueIdentifier, providerName, existingUnlinked.Id);
                try
                {
                    documentSession.Store(existingUnlinked);
                }
                catch (Exception ex) when (AuditOperation.ShouldAbandon(ex))
                {
                    // ReSharper disable once AccessToDisposedClosure
                    linkOperation.Abandon(ex, "User was not linked");
                    throw;
                }
                catch (Exception ex)
                {
                    // ReSharper disable once AccessToDisposedClosure
                    linkOperation.Fail(ex, "Linking failed");
                    throw;
                }

                // ReSharper disable once AccessToDisposedClosure
                linkOperation.Complete("Linked user successfully");
                
                // The listener is notified only after Store has succeeded and the audit has
                // completed.
                _userChangeListener.OnUpdated(existingUnlinked);

                error = null;
                user = existingUnlinked;
                return true;
            }

            // Getting here means no unlinked account matched, so every entry has a non-null
            // AuthProvider; these accounts are only logged, and provisioning below goes ahead
            // regardless.
            if (existingByUsername.Count > 0)
            {
                var providers = existingByUsername.Select(u => u.AuthProvider!).ToArray();
                Log.Warning("Unprovisioned identity {UniqueIdentifier} would match other existing accounts already linked to providers {AuthProviders}", uniqueIdentifier, providers);
            }

            // The flag is read from the current settings at this point, so toggling it affects the
            // next sign-in.
            if (!_settings.Current.AutomaticallyProvisionAuthenticatedUsers)
            {
                Log.Warning("Identity {UniqueIdentifier} successfully authenticated, but no user account exists and automatic provisioning is off", uniqueIdentifier);
                error = "No access to this Seq instance has been granted.";
                user = null;
                return false;
            }

            // No username matches; allocate a new user and link it
            var newUser = allocator.Allocate(email, documentSession);
            newUser.Id = documentSession.NewId<User>();
            LinkUser(providerName, newUser, uniqueIdentifier);

            // DisplayName comes from ClaimTypes.Name and is null when the provider sends no such
            // claim.
            newUser.DisplayName = claimsPrincipal.FindFirstValue(ClaimTypes.Name);
            newUser.EmailAddress = email;
            // Defaults are applied before the audit begins, so the recorded entity and RoleIds
            // match what is stored.
            NewUserDefaults.Apply(newUser, _settings.Current);

            // Unlike linking, creation has no abandon path: any Store exception marks the
            // operation failed and is rethrown to the outer catch.
            using var createOperation = AuditOperation.Begin(auditLog, requestingPrincipal, nameof(User), "Create",
                o => o("Entity", newUser, true), "Automatically provisioning user {Username} with id {UserId} with roles {RoleIds} linked to identity {UniqueIdentifier} from provider {ProviderName}", newUser.Username, newUser.Id, newUser.RoleIds, uniqueIdentifier, providerName);
            try
            {
                documentSession.Store(newUser);
            }
            catch (Exception ex)
            {
                // ReSharper disable once AccessToDisposedClosure
                createOperation.Fail(ex, "User creation failed");
                throw;
            }

            // ReSharper disable once AccessToDisposedClosure
            createOperation.Complete("User {UserId} created successfully", newUser.Id);
            _userChangeListener.OnCreated(newUser);

            Log.Information("Created new user {UserId} ({Username}) from identity {UniqueIdentifier} via {IdentityProvider}", newUser.Id, newUser.Username, uniqueIdentifier, providerName);
            
            user = newUser;
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            // This catch covers everything from the first user query onward, including rethrown
            // store failures and duplicate-match exceptions, so the caller gets only the generic
            // message and the details go to the log.
            Log.Error(ex, "OpenID Connect authentication failed");
            error = "Authentication failed.";
            user = null;
            return false;
        }
    }

    /// <summary>
    /// Sets the pair of fields that both Authenticate and the identity map match on when finding a
    /// linked user.
    /// </summary>
    static void LinkUser(string providerName, User user, string uniqueIdentifier)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));
        user.AuthProvider = providerName;
        user.AuthProviderUniqueId = uniqueIdentifier ?? throw new ArgumentNullException(nameof(uniqueIdentifier));
    }
}
