/*
 * Resets a new user's roles and preferences to the configured defaults, with one overload for the
 * User model and one for the stored UserEntity. Both read role ids as a token list from
 * configuration and treat absent preferences as empty.
 */
using System.Collections.Generic;
using System.Linq;
using Seq.Api.Model.Users;
using Seq.Data.Settings;
using Seq.Data.Users;

namespace Seq.Features.Users;

static class NewUserDefaults
{
    static List<string> RoleIds(IReadOnlyConfiguration configuration)
    {
        return Configuration.ToTokenList(configuration.NewUserRoleIds);
    }

    static IEnumerable<KeyValuePair<string, object?>> Preferences(IReadOnlyConfiguration configuration)
    {
        return configuration.NewUserPreferences ?? Enumerable.Empty<KeyValuePair<string, object?>>();
    }

    public static void Apply(User user, IReadOnlyConfiguration configuration)
    {
        // Existing roles and preferences are cleared in place rather than merged, so anything set
        // before Apply is lost.
        user.RoleIds.Clear();
        foreach (var r in RoleIds(configuration))
            user.RoleIds.Add(r);

        user.Preferences.Clear();
        foreach (var (key, value) in Preferences(configuration))
            user.Preferences.Add(key, value);
    }
    
    public static void Apply(UserEntity user, IReadOnlyConfiguration configuration)
    {
        // The entity receives new collections rather than cleared ones, which replaces whatever
        // instances it held before.
        user.RoleIds = new HashSet<string>();
        foreach (var r in RoleIds(configuration))
            user.RoleIds.Add(r);

        user.Preferences = new Dictionary<string, object?>();
        foreach (var (key, value) in Preferences(configuration))
            user.Preferences.Add(key, value);
    }
}
