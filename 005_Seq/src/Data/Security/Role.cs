namespace Seq.Data.Security;

/// <summary>
/// Represents a list of permissions that can be assigned to users in various processes.
/// </summary>
public class Role : Document
{
    /// <summary>
    /// Always non-blank once set; only the persistence constructor can leave it null.
    /// </summary>
    string? _title;
    
    /// <summary>
    /// Fixed ids that migrations and settings use to find the built-in roles; changing one orphans
    /// stored references to it.
    /// </summary>
    public static class BuiltIn
    {
        public const string AdministratorRoleId = "role-administrator";
        public const string ProjectOwnerRoleId = "role-projectowner";
        public const string OrganizationAdministratorRoleId = "role-organizationadministrator";
        public const string UserRoleId = "role-user";
        public const string ReadWriteUserRoleId = "role-rw";
        public const string ReadOnlyUserRoleId = "role-ro";
    }

    /// <summary>
    /// The list of permissions associated with the role.
    /// </summary>
    public ICollection<Permission> Permissions { get; } = new HashSet<Permission>();

    /// <summary>
    /// Create a new, blank instance.
    /// </summary>
    [Obsolete("Persistence constructor")]
    public Role()
    {
    }

    /// <summary>
    /// Create a new role with the given title.
    /// </summary>
    public Role(string title)
    {
        Title = title;
    }

    /// <summary>
    /// The role title.
    /// </summary>
    public string? Title
    {
        get => _title;
        set
        {
            // Rejects null, empty and whitespace titles, and also guards migrations that retitle
            // built-in roles.
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("A title is required.");
            _title = value;
        }
    }

    /// <summary>
    /// The role description.
    /// </summary>
    public string? Description { get; set; }
}
