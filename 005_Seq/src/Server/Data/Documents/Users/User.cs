/*
 * Stored user account that also serves as the security principal. It holds a username, profile
 * fields, an untyped preferences dictionary, an administrator flag, an optional salted password
 * hash, an external provider identity, a view filter and a must-change-password flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Seq.Server.Data.Documents.Shared;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Features.Security;

namespace Seq.Server.Data.Documents.Users
{
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    public class User : Document, ISeqPrincipal
    {
        /// <summary>
        /// Fixed id of the built-in administrator account, used by the admin creation and
        /// permission migrations.
        /// </summary>
        public const string AdminUserId = "user-admin";
        /// <summary>
        /// Preferences key holding the default signal expression; deleting a signal rewrites its
        /// value.
        /// </summary>
        public const string UserDefaultSignalPreference = "DefaultSignal";

        [Obsolete("Persistence constructor")]
        public User()
        {
        }

        public User(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("A username is required");

            Username = username;
            // Preferences starts empty here and is null from the persistence constructor; its
            // values are untyped, so readers check their type as the signal deletion policy does.
            Preferences = new Dictionary<string, object>();
        }

        public string Username { get; set; }
        public string? DisplayName { get; set; }
        public string? EmailAddress { get; set; }
        public Dictionary<string, object> Preferences { get; set; }
        public bool IsAdministrator { get; set; }
        public SaltedHash? Password { get; set; }
        public string? AuthProvider { get; set; }
        public string? AuthProviderUniqueId { get; set; }
        public SignalFilter? ViewFilter { get; set; }
        public bool MustChangePassword { get; set; }

        public override string? ToString()
        {
            // Returns the username, which may be null on a persisted instance without one.
            return Username;
        }
    }
}
