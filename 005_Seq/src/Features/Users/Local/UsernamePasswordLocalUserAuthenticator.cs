/*
 * Authenticates local users by comparing a password with their stored salted hash, and sets new
 * local passwords. Authenticate trims the username and waits a random delay of under one second.
 * It then scans every stored user for a case-insensitive username match and throws the same
 * bad-request error for any failure. SetPassword checks the new password against the validator,
 * stores a freshly salted hash, and can detach the user from an external provider. SetPassword
 * consults MustUpgradeHash so that an unchanged password on an outdated hash is still re-hashed
 * instead of being rejected.
 */
using System.Net;
using Seq.Data.Shared;
using Seq.Data.Users;
using Seq.Features.Audit;
using Seq.Features.Security;
using Seq.Features.Users.Local.Passwords;
using Seq.Metastore;
using Seq.Util.Cryptography;
using Seq.Web;
using Serilog;

namespace Seq.Features.Users.Local;

class UsernamePasswordLocalUserAuthenticator : ILocalUserAuthenticator
{
	public const string? ProviderNameAlwaysNull = null;

	readonly PasswordValidator _passwordValidator;

	public UsernamePasswordLocalUserAuthenticator(PasswordValidator passwordValidator)
	{
		_passwordValidator = passwordValidator ?? throw new ArgumentNullException(nameof(passwordValidator));
	}

	public async Task<User?> Authenticate(IAuditLog? auditLog, ISeqPrincipal? requestingPrincipal, DocumentSession session, string username, string password, UserAllocator allocator)
	{
		if (session == null)
			throw new ArgumentNullException(nameof(session));
		if (password == null)
			throw new ArgumentNullException(nameof(password));
		// The username is trimmed before matching, so " Alice " finds the stored user "alice"; a
		// null username throws instead.
		username = username?.Trim() ?? throw new ArgumentNullException(nameof(username));

		Log.Debug("Authenticating user {Username} locally", username);

		// We want to avoid leaking information about valid usernames; one way of doing that is to
		// introduce random timing variability, even for requests that we can fail fast.
		await Task.Delay(TimeSpan.FromMilliseconds(System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000)));

		// This atrocious scan would need to be handled with a relational query if PasswordHash ever became a queryable
		// property.
		var user = session.LoadAll<User>().SingleOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

		// An unknown user, a user with no local password, a deactivated user and a wrong password
		// all produce one identical message, so the response does not say which check failed.
		if (user?.Password == null || user.IsDeactivated || !PasswordHash.Validate(password, user.Password.Salt, user.Password.Hash))
		{
			throw new BadRequestException("Invalid username or password.", HttpStatusCode.BadRequest);
		}

		return user;
	}

	public bool ManagesPasswordChanges => true;

	public bool MustUpgradeHash(User user)
	{
		// Users with no stored password hash return false, so they are never flagged for an
		// upgrade.
		return user.Password?.Hash != null && PasswordHash.MustUpgradeHash(user.Password.Hash);
	}

	public void SetPassword(User user, string newPassword, bool stageLocalPassword, bool isPasswordUnchanged = false)
	{
		if (user == null)
			throw new ArgumentNullException(nameof(user));
		if (String.IsNullOrWhiteSpace(newPassword))
			throw new BadRequestException("A password is required.", HttpStatusCode.BadRequest);

		var mustUpgradeHash = MustUpgradeHash(user);

		if (!_passwordValidator.IsValid(newPassword, out var validationError))
		{
			// A password that fails validation is still accepted only when it is unchanged and its
			// hash must be upgraded; it is then re-hashed below and the user is forced to change
			// it. Any other invalid password is rejected before the user is modified.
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

		// A new salt is generated on every call, so setting the same password twice still yields
		// different stored hashes.
		var salt = PasswordHash.GenerateSalt();
		user.Password = new SaltedHash { Salt = salt, Hash = PasswordHash.Calculate(newPassword, salt) };

		// Unless the password is only being staged, the external provider link is cleared so the
		// user signs in with this local password.
		if (!stageLocalPassword)
		{
			user.AuthProvider = null;
			user.AuthProviderUniqueId = null;
		}

		Log.Information("Setting password for {UserId}", user.Id);
	}
}
