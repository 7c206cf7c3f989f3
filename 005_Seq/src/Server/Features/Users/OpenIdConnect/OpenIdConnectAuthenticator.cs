/*
 * Decides which local User a ClaimsPrincipal from the enabled OpenID Connect provider logs in as.
 * Authenticate first looks for a user already linked by the provider's unique id. Failing that, it
 * links an unlinked user whose username equals the email claim, and last it provisions a new user
 * if settings allow it. Provider-specific claim lookups come from a static table of profiles keyed
 * by provider name. Each store is audited and reported to UserChangeListener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Claims;
using Seq.Data.Settings;
using Seq.Data.Users;
using Seq.Metastore;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Flags;
using Seq.Server.Features.Security;
using Seq.Server.Features.Settings;

namespace Seq.Server.Features.Users.OpenIdConnect;

class OpenIdConnectAuthenticator
{
    /// <summary>
    /// The dictionary uses the default ordinal, case-sensitive comparer, so the configured provider
    /// name must match ProviderName exactly. The profile instances are shared by all calls.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, OpenIdConnectProviderProfile> Profiles = new Dictionary<string, OpenIdConnectProviderProfile>
    {
        { GenericOpenIdConnectProviderProfile.ProviderName, new GenericOpenIdConnectProviderProfile() },
        { EntraIDOpenIdConnectProviderProfile.ProviderName, new EntraIDOpenIdConnectProviderProfile() },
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

    /// <summary>
    /// Returns false for a null name or any name missing from Profiles, such as a non-OIDC
    /// provider.
    /// </summary>
    public static bool IsOpenIdConnectProvider(string? providerName) => TryGetProviderProfile(providerName, out _);

    public static bool TryGetProviderProfile(string? providerName, [NotNullWhen(true)] out OpenIdConnectProviderProfile? providerProfile)
    {
        // This null check is needed because Dictionary.TryGetValue throws on a null key.
        if (providerName == null)
        {
            providerProfile = null;
            return false;
        }
        
        return Profiles.TryGetValue(providerName, out providerProfile);
    }

    /// <summary>
    /// Get the currently configured OIDC provider name ("OpenID Connect" in the generic Authority and
    /// ClientID configuration wizard, or "Microsoft Entra ID")
    /// </summary>
    public bool TryGetEnabledProvider([NotNullWhen(true)] out string? providerName)
    {
        // A configured provider that is not an OIDC profile yields false with a null name.
        providerName = IsOpenIdConnectProvider(_settings.Current.AuthenticationProvider) ? _settings.Current.AuthenticationProvider : null;
        return providerName != null;
    }

    /// <summary>
    /// Given a <see cref="ClaimsPrincipal"/> obtained from authenticating a user via the enabled
    /// OpenID Connect provider, authenticate the logged in user.
    /// </summary>
    public bool Authenticate(
        IAuditLog auditLog,
        ISeqPrincipal requestingPrincipal,
        string providerName,
        DocumentSession documentSession,
        UserAllocator allocator,
        ClaimsPrincipal claimsPrincipal,
        [NotNullWhen(true)] out User? user,
        [NotNullWhen(false)] out string? error)
    {
        // A request for a provider other than the enabled one throws instead of returning an
        // error. The throw comes before the try block, so it reaches the caller.
        if (!TryGetEnabledProvider(out var enabledProviderName) || enabledProviderName != providerName)
            throw new InvalidOperationException($"The provider {providerName} is not an enabled OIDC provider.");

        // After the check above this lookup cannot fail, because TryGetEnabledProvider has already
        // confirmed that the name is in Profiles.
        if (!TryGetProviderProfile(providerName, out var providerProfile))
            throw new InvalidOperationException($"The provider {providerName} profile could not be retrieved.");
        
        if (!claimsPrincipal.Identity!.IsAuthenticated)
        {
            Serilog.Log.Error("Reached the OpenID Connect authenticator without an authenticated user");
            error = "Authentication failed.";
            user = null;
            return false;
        }

        // A missing unique id fails here, outside the try block, and no user lookup takes place.
        string? uniqueIdentifier = providerProfile!.FindUniqueIdClaim(claimsPrincipal);
        if (uniqueIdentifier is null)
        {
            Serilog.Log.Error("The OpenID Connect `ClaimsPrincipal` has no `NameIdentifier` (or unique identifier) claim");
            error = "Authentication failed.";
            user = null;
            return false;
        }

        // Every exception from here on is logged and returned as the generic "Authentication
        // failed." result. This includes SingleOrDefault finding two matching users and the
        // rethrows after audit failures.
        try
        {
            // If there is a match for uniqueIdentifier then always use that record
            var userForClaim = documentSession.LoadAll<User>()
                .SingleOrDefault(u => u.AuthProvider == providerName && u.AuthProviderUniqueId == uniqueIdentifier);
            // The match needs both provider name and id, so the same id under another provider
            // does not match. A linked user logs in even when automatic provisioning is off.
            if (userForClaim is not null)
            {
                Serilog.Log.Debug(
                    "Identity {UniqueIdentifier} is already linked to existing user {UserId}",
                    uniqueIdentifier,
                    userForClaim.Id);
                error = null;
                user = userForClaim;
                return true;
            }

            // From here on identity is new, we may have to look for an existing user by other means.
            string? email = providerProfile!.FindEmailClaim(claimsPrincipal);

            // An email is required because it is both the matching key and the username of a
            // provisioned user.
            if (string.IsNullOrWhiteSpace(email))
            {
                Serilog.Log.Warning(
                    "Identity {UniqueIdentifier} successfully authenticated, but the identity does not carry the `email` (or equivalent) claim.",
                    uniqueIdentifier);
                error = "To log into Seq, an email address needs to be associated with your identity.";
                user = null;
                return false;
            }

            // The comparison ignores case, so the claim "ALICE" matches the username "alice".
            var usersWithSameEmail = documentSession.LoadAll<User>()
                .Where(u => u.Username.Equals(email, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // If an existing user matches the email address, link those two (e.g. migrating users from other authentication
            // providers)
            var preprovisionedUser = usersWithSameEmail.SingleOrDefault(u => u.AuthProvider == null);
            // An AuthProvider of null marks a user not yet linked to any provider. Two such users
            // with the same username make SingleOrDefault throw, which becomes a generic failure.
            if (preprovisionedUser is not null)
            {
                // When the flag is on, the verification check is skipped, which lets an Entra
                // login that has only preferred_username link to a user.
                if (_featureFlags.IsEnabled(FeatureFlag.OidcAssumeEmailIsVerified))
                {
                    Serilog.Log.Information("{Flag} is enabled; assuming claimed email address is verified", FeatureFlag.OidcAssumeEmailIsVerified);
                }
                else
                {
                    if (!providerProfile.IsEmailVerified(claimsPrincipal))
                    {
                        Serilog.Log.Warning(
                            "Identity {UniqueIdentifier} successfully authenticated, but the email claim associated with it is not verified.",
                            uniqueIdentifier);
                        error = "To continue logging in, please verify your email address with your identity provider.";
                        user = null;
                        return false;
                    }
                }

                Serilog.Log.Information(
                    "Linking identity {UniqueIdentifier} to existing user {UserId}",
                    uniqueIdentifier,
                    preprovisionedUser.Id);
                // The in-memory user is changed before Store; if Store throws, the exception is
                // rethrown and the caller gets a failure.
                LinkUser(providerName, preprovisionedUser, uniqueIdentifier);

                // The audit operation starts before the store so that a failure can be recorded
                // with Fail before it is rethrown.
                var linkOperation = AuditOperation.Begin(
                    auditLog,
                    requestingPrincipal,
                    "User",
                    "AutomaticLinkUser",
                    "Linking identity {UniqueIdentifier} from provider {ProviderName} to existing user {UserId}",
                    uniqueIdentifier,
                    providerName,
                    preprovisionedUser.Id);
                try
                {
                    documentSession.Store(preprovisionedUser);
                }
                catch (Exception ex)
                {
                    linkOperation.Fail(ex, "Linking failed");
                    throw;
                }

                linkOperation.Complete("Linked user successfully");

                // Lets UserChangeListener clear the permissions cache, alerts, identity map entry
                // and worker jobs for the newly linked user.
                _userChangeListener.OnUpdated(preprovisionedUser);

                error = null;
                user = preprovisionedUser;
                return true;
            }
            
            // In this case, we didn't find an exact match and won't provision a new user because
            // there's an existing user with the same email address.
            if (usersWithSameEmail.Count != 0)
            {
                // Only a warning is logged here. If provisioning is on, Allocate checks the
                // username again and throws BadRequestException when it is taken, and the outer
                // catch turns that into a generic failure.
                var identityProviders = usersWithSameEmail
                    .Select(x => x.AuthProvider)
                    .ToArray();
                
                Serilog.Log.Warning(
                    "Unprovisioned identity {UniqueIdentifier} would match other existing accounts already linked to providers {AuthProviders}",
                    uniqueIdentifier,
                    identityProviders);
            }

            // With provisioning off, a valid identity that has no matching user is refused.
            if (!_settings.Current.AutomaticallyProvisionAuthenticatedUsers)
            {
                Serilog.Log.Warning(
                    "Identity {UniqueIdentifier} successfully authenticated, but no user account exists and automatic provisioning is off",
                    uniqueIdentifier);
                error = "No access to this Seq instance has been granted.";
                user = null;
                return false;
            }

            // Auto-provision a user based on the new, unique user account
            var allocated = allocator.Allocate(
                email,
                documentSession);
            // Allocate returns an unsaved user with no Id and may throw when the licensed user
            // count has been reached. The Id is set here so that the audit and log entries record
            // the real id.
            allocated.Id = documentSession.NewId<User>();

			LinkUser(providerName, allocated, uniqueIdentifier);
            // DisplayName is null when the principal has no ClaimTypes.Name claim.
            allocated.DisplayName = claimsPrincipal.FindFirstValue(ClaimTypes.Name);
            allocated.EmailAddress = email;

            // NewUserRoleIds is one string; each token becomes a role id of the new user.
            foreach (var roleId in Configuration.ToTokenList(_settings.Current.NewUserRoleIds))
                allocated.RoleIds.Add(roleId);

            // Null default preferences are treated as empty.
            foreach (var (k, v) in _settings.Current.NewUserPreferences ?? new Dictionary<string, object>())
                allocated.Preferences.Add(k, v);

            // The "Entity" entry attaches the new user object to the audit record.
            var addOperation = AuditOperation.Begin(
                auditLog,
                requestingPrincipal,
                "User",
                "Create",
                add => add("Entity", allocated, true),
                "Automatically provisioning user {Username} with id {UserId} with roles {RoleIds} linked to identity {UniqueIdentifier} from provider {ProviderName}",
                allocated.Username,
                allocated.Id,
                allocated.RoleIds,
                uniqueIdentifier,
                providerName);
            try
            {
                documentSession.Store(allocated);
            }
            catch (Exception ex)
            {
                addOperation.Fail(ex, "User creation failed");
                throw;
            }

            addOperation.Complete("User {UserId} created successfully", allocated.Id);

            // This runs after the store, so the personal workspace and the license refresh happen
            // only for a stored user.
            _userChangeListener.OnCreated(allocated);

            Serilog.Log.Information(
                "Created new user {UserId} ({Username}) from identity {UniqueIdentifier} via {IdentityProvider}",
                allocated.Id,
                allocated.Username,
                uniqueIdentifier,
                providerName);

            user = allocated;
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "OpenID Connect authentication failed");
            error = "Authentication failed.";
            user = null;
            return false;
        }
    }

    /// <summary>
    /// Authenticate always passes a non-null uniqueIdentifier, which it checked earlier.
    /// </summary>
    static void LinkUser(string providerName, User user, string uniqueIdentifier)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));

        user.AuthProvider = providerName;
        user.AuthProviderUniqueId = uniqueIdentifier ?? throw new ArgumentNullException(nameof(uniqueIdentifier));
    }
}
