/*
 * Lists five setting names for new users; NewUserRoleIds is 0, so it is the default.
 */
namespace Seq.Api.Model.Settings {
    public enum SettingName {
        NewUserRoleIds,
        NewUserWorkspaceDashboardIds,
        NewUserWorkspaceMetricViewIds,
        NewUserWorkspaceQueryIds,
        NewUserWorkspaceSignalIds
    }
}
