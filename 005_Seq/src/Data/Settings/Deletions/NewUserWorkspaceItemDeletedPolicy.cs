/*
 * Never blocks deleting a signal, dashboard, query, view or role. Each deletion instead schedules
 * an update that drops the item's ID from the matching comma-separated new-user setting in the
 * system configuration. All five public CanDelete overloads pass their document ID to one private
 * helper and differ only in the setting name.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Data.Dashboarding;
using Seq.Data.Metrics;
using Seq.Data.Queries;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Data.Signals;
using Seq.Features.Settings;
#pragma warning disable CS0618

namespace Seq.Data.Settings.Deletions;

class NewUserWorkspaceItemDeletedPolicy :
    IDeletionPolicy<Signal>,
    IDeletionPolicy<Dashboard>,
    IDeletionPolicy<Query>,
    IDeletionPolicy<View>,
    IDeletionPolicy<Role>
{
    /// <summary>
    /// The settings are read only inside the scheduled update, so they are not resolved while the
    /// plan is being built.
    /// </summary>
    readonly Lazy<SystemSettings> _settings;

    public NewUserWorkspaceItemDeletedPolicy(Lazy<SystemSettings> settings)
    {
        _settings = settings;
    }

    public bool CanDelete(Signal document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        return CanDelete(nameof(Configuration.NewUserShowSignalIds), document.Id, plan, out reason);
    }

    public bool CanDelete(Query document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        return CanDelete(nameof(Configuration.NewUserShowQueryIds), document.Id, plan, out reason);
    }

    public bool CanDelete(Dashboard document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        return CanDelete(nameof(Configuration.NewUserShowDashboardIds), document.Id, plan, out reason);
    }

    public bool CanDelete(View document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        return CanDelete(nameof(Configuration.NewUserShowViewIds), document.Id, plan, out reason);
    }

    public bool CanDelete(Role document, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        return CanDelete(nameof(Configuration.NewUserRoleIds), document.Id, plan, out reason);
    }

    bool CanDelete(string settingName, string item, DeletionPlan plan, [NotNullWhen(false)] out string? reason)
    {
        // The cleanup is put into the plan as an update, not applied now, so it runs as part of
        // carrying out the deletion.
        plan.ScheduleUpdateUnchecked(() =>
        {
            _settings.Value.Update(configuration =>
            {
                // Only a string value is edited; a missing setting, or one holding another type,
                // is left as it is.
                if (configuration.Items.TryGetValue(settingName, out var ids) && ids is string id)
                {
                    // Matches exact IDs; for example "role-user,role-rw" without "role-rw" becomes
                    // "role-user", and removing the only ID leaves an empty string.
                    configuration.Items[settingName] = string.Join(',', id.Split(',').Where(s => s != item));
                }
            });
        });
        
        // The reason is always null here, because this policy only cleans up references and never
        // refuses a deletion.
        reason = null;
        return true;
    }
}
