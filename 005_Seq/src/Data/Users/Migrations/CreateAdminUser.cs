/*
 * First-run migration that creates the initial administrator account from the first-run settings.
 * If the admin id already exists, it either returns or throws instead. Otherwise the new user gets
 * the administrator role and a password from a supplied base64 hash or plain password, or no
 * password when authentication is opted out; with none of these it throws. The loaded
 * configuration is stored again after each change, and the user is stored last.
 */
using System;
using System.Collections.Generic;
using Seq.Config;
using Seq.Data.Settings;
using Seq.Data.Shared;
using Seq.Features.Encryption;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;
using Seq.Util;
using Seq.Util.Cryptography;
using Serilog;

namespace Seq.Data.Users.Migrations;

[Migration(10, "Create the Administrator account")]
class CreateAdminUser : IMigration
{
    readonly SeqFirstRunConfig _firstRunConfig;

    public CreateAdminUser(SeqFirstRunConfig firstRunConfig)
    {
        _firstRunConfig = firstRunConfig ?? throw new ArgumentNullException(nameof(firstRunConfig));
    }

    public void Apply(DocumentSession session)
    {
        var config = session.Load<Configuration>("configuration-current");
        if (session.TryLoad(User.InitialAdminUserId, out User? user))
        {
            // Because && binds tighter than ||, this skips when the existing admin has a password
            // and authentication is on, or whenever NoAuthentication is set; any other case
            // reaches the throw below.
            if (user.Password != null && config.IsAuthenticationEnabled || _firstRunConfig.NoAuthentication)
            {
                Log.Warning("Admin user creation skipped; a password-protected user with id {AdminUserId} already exists", User.InitialAdminUserId);
                return;    
            }

            // Cannot be completed automatically in presence of user to update
            throw new InvalidOperationException($"An admin user `{user.Username}` exists and has no password set.");
        }
        
        // A blank or whitespace AdminUsername falls back to "admin", and a supplied one is
        // trimmed, so " ops " becomes "ops".
        var adminUserName = string.IsNullOrWhiteSpace(_firstRunConfig.AdminUsername)
            ? "admin"
            : _firstRunConfig.AdminUsername.Trim();

        if (!string.IsNullOrWhiteSpace(_firstRunConfig.AdminUsername))
            Log.Information("Using the supplied username {AdminUsername} for the default admin user", adminUserName);
        
        user = new User(adminUserName)
        {
            DisplayName = "Administrator",
            Id = User.InitialAdminUserId,
            RoleIds = new HashSet<string> { "role-administrator" }
        };

        // A supplied hash takes priority over a plain password; it is decoded from base64 into
        // hash and salt, and unlike the plain-password branch it doesn't force a password change.
        if (_firstRunConfig.AdminPasswordHash is string hash && hash.Length > 0)
        {
            Log.Information("Enabling username/password authentication, and using the supplied default admin password or hash");
            var (pwHash, pwSalt) = Encoding.Base64SaltedHashEncoding.FromBase64(hash);
            user.Password = new SaltedHash { Hash = pwHash, Salt = pwSalt };
            config.IsAuthenticationEnabled = true;
            session.Store(config);
        }
        else if (!string.IsNullOrEmpty(_firstRunConfig.AdminPassword))
        {
            Log.Information("Enabling username/password authentication, and using the supplied default admin password");
            // The plain password is trimmed before hashing with a fresh salt, so leading or
            // trailing spaces are not part of it.
            var salt = PasswordHash.GenerateSalt();
            var calculatedHash = PasswordHash.Calculate(_firstRunConfig.AdminPassword.Trim(), salt);
            user.Password = new SaltedHash { Hash = calculatedHash, Salt = salt };
            user.MustChangePassword = true;
            config.IsAuthenticationEnabled = true;
            session.Store(config);
        }
        else if (_firstRunConfig.NoAuthentication)
        {
            Log.Warning("Skipping authentication setup; `firstRun.noAuthentication` is specified");
        }
        else
        {
            throw new InvalidOperationException("No default admin password was supplied; set `firstRun.adminPassword` or `SEQ_FIRSTRUN_ADMINPASSWORD`, or opt out of authentication using `firstRun.noAuthentication`/`SEQ_FIRSTRUN_NOAUTHENTICATION`.");
        }

        if (_firstRunConfig.RequireAuthenticationForHttpIngestion)
        {
            Log.Information("Requiring an API key for HTTP/S ingestion");
            config.RequireApiKeyForWritingEvents = true;
            session.Store(config);
        }

        // The user is stored only after every branch that can throw has passed.
        session.Store(user);
    }
}
