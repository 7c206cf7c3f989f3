using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Seq.Server.Features.Security;
using Seq.Server.Data.Shared;

namespace Seq.Server.Data.Users;

/// <summary>
/// An end-user.
/// </summary>
public class User : Document, ISeqPrincipal
{
    /// <summary>
    /// The fixed id of the administrator account. CreateAdminUser checks this id to avoid making a
    /// second admin.
    /// </summary>
    public const string AdminUserId = "user-admin";
    /// <summary>
    /// Preference keys read by the migrations and deletion policies. Renaming them would orphan
    /// stored values.
    /// </summary>
    public const string DefaultSignalPreference = "DefaultSignal";
    public const string DefaultWorkspacePreference = "DefaultWorkspaceId";

    /// <summary>
    /// The ids of any roles the user is assigned.
    /// </summary>
    public HashSet<string> RoleIds { get; set; } = new();

    /// <summary>
    /// Constructor for persistence only.
    /// </summary>
    [Obsolete("Persistence constructor")]
    public User()
    {
    }

    public User(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("A username is required");
        Username = username;
        Preferences = new Dictionary<string, object>();
    }

    /// <summary>
    /// A user acts on their own behalf, so this is simply their own id. It is not serialized.
    /// </summary>
    [JsonIgnore]
    public string? OnBehalfOfUserId => Id;

    /// <summary>
    /// The name of the user. Required.
    /// </summary>
    public string? Username { get; set; }
    
    public string? DisplayName { get; set; }
    
    public string? EmailAddress { get; set; }

    /// <summary>
    /// Values are untyped objects after deserialization. Readers check with "is string" before
    /// using them.
    /// </summary>
    public Dictionary<string, object> Preferences { get; set; } = null!;
    
    /// <summary>
    /// Password for the user, if any.
    /// </summary>
    public SaltedHash? Password { get; set; }

    /// <summary>
    /// Name of the external authentication provider.
    /// </summary>
    public string? AuthProvider { get; set; }

    /// <summary>
    /// Unique ID of the user as reported by the external authentication provider.
    /// </summary>
    public string? AuthProviderUniqueId { get; set; }

    public DescriptiveFilter? ViewFilter { get; set; }

    public bool MustChangePassword { get; set; }

    /// <summary>
    /// Assumes Username is set. A user built with the persistence constructor and no username would
    /// return null here.
    /// </summary>
    public override string ToString() => Username!;
}
