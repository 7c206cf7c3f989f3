/*
 * Authenticates local accounts whose salted password hashes are stored on the User. Login trims
 * the name, matches it case-insensitively across all users and checks the hash with PasswordHash.
 * SetPassword validates the new password against the policy, stores a freshly salted hash and can
 * detach an external provider link.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Metastore;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Security;
using Seq.Server.Features.Users.Local.Passwords;
using Seq.Server.Web;
using Seq.Util.Cryptography;
using Serilog;

namespace Seq.Server.Features.Users.Local;

class UsernamePasswordLocalUserAuthenticator : ILocalUserAuthenticator
{
    /// <summary>
    /// A null provider marks purely local accounts, and the Active Directory name-based lookup also
    /// accepts such users for linking.
    /// </summary>
    public const string? ProviderNameAlwaysNull = null;
    readonly PasswordValidator _passwordValidator;

    public UsernamePasswordLocalUserAuthenticator(PasswordValidator passwordValidator)
    {
        _passwordValidator = passwordValidator ?? throw new ArgumentNullException(nameof(passwordValidator));
    }

    public async Task<User> Authenticate(IAuditLog auditLog, ISeqPrincipal requestingPrincipal, DocumentSession session, string username, string password, UserAllocator allocator)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));
        if (password == null) throw new ArgumentNullException(nameof(password));
        username = username?.Trim() ?? throw new ArgumentNullException(nameof(username));
        
        Log.Debug("Authenticating user {Username} locally", username);
        // A random delay of 0 to 999 ms runs before the lookup, so response time varies whether or
        // not the user exists.
        await Task.Delay(TimeSpan.FromMilliseconds(RandomNumberGenerator.GetInt32(1000)));

        var user = session.LoadAll<User>()
            .SingleOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        
        // A missing user, a user without a local password and a wrong password all produce the
        // same message.
        if (user?.Password == null ||
            !PasswordHash.Validate(password, user.Password.Salt, user.Password.Hash))
            throw new BadRequestException("Invalid username or password.", HttpStatusCode.BadRequest);

        return user;
    }
    
    public bool ManagesPasswordChanges => true;

    public bool MustUpgradeHash(User user)
    {
        // Returns false when no hash is stored.
        return user.Password?.Hash != null && PasswordHash.MustUpgradeHash(user.Password.Hash);
    }

    public void SetPassword(User user, string? newPassword, bool stageLocalPassword, bool isPasswordUnchanged = false)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));

        if (string.IsNullOrWhiteSpace(newPassword))
            throw new BadRequestException("A password is required.", HttpStatusCode.BadRequest);

        var mustUpgradeHash = MustUpgradeHash(user);
        if (!_passwordValidator.IsValid(newPassword, out var validationError))
        {
            // A user whose old-format hash is re-saved with the same password that now fails
            // policy is accepted and rehashed but flagged MustChangePassword. Any other invalid
            // password is rejected.
            if (mustUpgradeHash && isPasswordUnchanged)
            {
                user.MustChangePassword = true;
            }
            else
            {
                Log.Information("Password change for {UserId} rejected because the new password does not meet requirements", user.Id);
                throw new BadRequestException(validationError, HttpStatusCode.BadRequest);
            }
        }

        var salt = PasswordHash.GenerateSalt();
        user.Password = new SaltedHash
        {
            Salt = salt,
            Hash = PasswordHash.Calculate(newPassword!, salt)
        };
        
        // Without staging, any external provider link is removed so the account becomes purely
        // local; staging stores the hash but keeps the link.
        if (!stageLocalPassword)
        {
            user.AuthProvider = null;
            user.AuthProviderUniqueId = null;
        }

        Log.Information("Setting password for {UserId}", user.Id);
    }
}
