/*
 * Migration 10 creates the administrator with the fixed id User.AdminUserId and the administrator
 * role, then applies first-run settings to the "configuration-current" document. A supplied
 * password hash becomes the admin password and turns authentication on. The ingestion flag
 * requires an API key for writing events.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Config;
using Seq.Server.Config.Encoding;
using Seq.Server.Data.Settings;
using Seq.Server.Data.Shared;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Users.Migrations;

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
        // Returns early if the admin already exists, leaving both the user and the configuration
        // untouched.
        if (session.TryLoad<User>(User.AdminUserId, out _))
            return;

        string username;
        // A null, empty or whitespace username falls back to "admin"; a supplied one is trimmed.
        if (string.IsNullOrWhiteSpace(_firstRunConfig.AdminUsername))
        {
            username = "admin";
        }
        else
        {
            username = _firstRunConfig.AdminUsername.Trim();
            Log.Information("Using the supplied username {AdminUsername} for the default admin user", username);
        }

        var admin = new User(username)
        {
            DisplayName = "Administrator",
            Id = User.AdminUserId,
            RoleIds = new HashSet<string> { "role-administrator" }
        };

        var config = session.Load<Configuration>("configuration-current");

        // The pattern matches only a non-null string. FromBase64 splits it into hash and salt, so
        // a value it cannot decode stops the migration here.
        if (_firstRunConfig.AdminPasswordHash is string passwordHash)
        {
            Log.Information("Enabling username/password authentication, and using the supplied default admin password or hash");
            var (hash, salt) = Base64SaltedHashEncoding.FromBase64(passwordHash);
            admin.Password = new SaltedHash { Hash = hash, Salt = salt };
            config.IsAuthenticationEnabled = true;
            session.Store(config);
        }

        if (_firstRunConfig.RequireAuthenticationForHttpIngestion)
        {
            Log.Information("Requiring an API key for HTTP/S ingestion");
            config.RequireApiKeyForWritingEvents = true;
            // The configuration is stored in each branch that changes it, possibly twice; the
            // admin is stored last.
            session.Store(config);
        }

        session.Store(admin);
    }
}
