/*
 * Stored user account holding identity and display details, an optional password hash, an external
 * auth provider link, role ids and a free-form preferences map. Preferences are keyed by names
 * such as the default signal and default workspace constants. As a principal, the user acts on
 * behalf of its own id. It carries a version number, which the metastore can read and set through
 * the versioned-document interface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Seq.Data.Shared;
using Seq.Features.Security;
using Seq.Metastore.Documents;

namespace Seq.Data.Users;

public class User : Document, ISeqPrincipal, IVersionedDocument
{
    public const string InitialAdminUserId = "user-admin";
    public const string DefaultSignalPreference = "DefaultSignal";
    public const string DefaultWorkspacePreference = "DefaultWorkspaceId";

    [Obsolete("Persistence constructor")]
    public User()
    {
    }

    public User(string username)
    {
        // Null, empty and whitespace-only usernames are rejected.
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("A username is required");

        Username = username;
        Preferences = new Dictionary<string, object?>();
    }

    [JsonIgnore]
    public string? OnBehalfOfUserId
    {
        get { return Id; }
    }
        
    public string? Username { get; set; }
    public string? DisplayName { get; set; }
    public string? EmailAddress { get; set; }

    public Dictionary<string, object> Preferences { get; set; } = null!; // JSON deserialization will fill this in
    public SaltedHash? Password { get; set; }

    public string? AuthProvider { get; set; }
    public string? AuthProviderUniqueId { get; set; }
    
    public bool IsDeactivated { get; set; }

    public string? ScimExternalId { get; set; }

    public DescriptiveFilter? ViewFilter { get; set; }

    public bool MustChangePassword { get; set; }

    public HashSet<string> RoleIds { get; set; } = new HashSet<string>();

    /// <summary>
    /// When the JSON has no Version, deserialization fills in 1; the setter is private, so outside
    /// this class only the explicit interface implementation below changes it.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    [DefaultValue(1)]
    [JsonConverter(typeof(DocumentVersionConverter))]
    public int Version { get; private set; }

    int IVersionedDocument.Version
    {
        get => Version;
        set => Version = value;
    }

    public override string ToString()
    {
        return Username!;
    }
}
