using System.Reflection;

namespace Seq.Data.Security;

/// <summary>
/// A set of permissions, possibly inheriting from principal roles, effectively assigned
/// after successful authentication.
/// </summary>
/// <remarks>In contrast with <see cref="Role"/>, this class exposes only the union of possibly
/// multiple permissions as assigned to the principal.</remarks>
public class PrincipalPermissions
{
    /// <summary>
    /// An immutable effective union of all aggregated principal permissions.
    /// </summary>
    public HashSet<Permission> Permissions { get; }

    /// <summary>
    /// Rejects zero, the obsolete Setup permission, and undefined enum values, so every stored set
    /// holds only valid permissions.
    /// </summary>
    PrincipalPermissions(HashSet<Permission> permissions)
    {
        if (permissions == null) throw new ArgumentNullException(nameof(permissions));
        if (permissions.Any(IsInvalidPermission)) throw new ArgumentException("An invalid permission value was detected.");

        Permissions = permissions;
    }

    /// <summary>
    /// Determines if the set of principal permissions grants the specified permission.
    /// </summary>
    public bool HasPermission(Permission permission)
    {
        // An invalid permission throws rather than returning false, so callers learn about bad
        // values.
        if (IsInvalidPermission(permission)) throw new ArgumentException("An invalid permission value was detected.");

        return Permissions.Contains(permission);
    }

    /// <summary>
    /// Create a set of principal permissions directly from a list of `Permission` enumeration
    /// values. Primarily useful for testing.
    /// </summary>
    /// <param name="principalPermissions">Permissions to include directly.</param>
    public static PrincipalPermissions Create(params Permission[] principalPermissions)
    {
        if (principalPermissions == null) throw new ArgumentNullException(nameof(principalPermissions));
        // Every set starts with Public, so even an empty argument list grants Public.
        var permissions = CreateDefaultPermissions();
        permissions.UnionWith(principalPermissions);
        return new PrincipalPermissions(permissions);
    }

    /// <summary>
    /// Create a set of principal permissions from one or more roles.
    /// </summary>
    /// <param name="principalRoles">Roles to aggregate.</param>
    public static PrincipalPermissions FromRoles(params Role[] principalRoles)
    {
        if (principalRoles == null) throw new ArgumentNullException(nameof(principalRoles));
        // The result is the union of all role permissions plus Public; an empty role list gives
        // just Public.
        var permissions = CreateDefaultPermissions();
        foreach (var role in principalRoles)
            permissions.UnionWith(role.Permissions);
        return new PrincipalPermissions(permissions);
    }

    static HashSet<Permission> CreateDefaultPermissions()
    {
        return [Permission.Public];
    }

    static bool IsInvalidPermission(Permission permission)
    {
        // Setup is listed separately because it is still a defined enum value, yet it is no longer
        // grantable.
        return permission == 0 || permission == Permission.Setup ||
               !Enum.IsDefined(typeof(Permission), permission);
    }

    /// <summary>
    /// Create a new set of principal permissions from the subset of this set
    /// with the passed permissions.
    /// </summary>
    /// <param name="includedPermissions">The permissions to retain.</param>
    public PrincipalPermissions Subset(params Permission[] includedPermissions)
    {
        // Requested permissions this set lacks are skipped, so the subset never grants more than
        // the original; Public is always kept.
        if (includedPermissions == null) throw new ArgumentNullException(nameof(includedPermissions));
        var permissions = CreateDefaultPermissions();
        foreach (var permission in includedPermissions)
        {
            // HasPermission throws on invalid values, so an invalid request fails instead of being
            // ignored.
            if (HasPermission(permission))
                permissions.Add(permission);
        }
        return new PrincipalPermissions(permissions);
    }
}
