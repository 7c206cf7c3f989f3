/*
 * Migration that moves each user's default-signal preference onto their default workspace. The
 * preference string is parsed into a signal expression. When the default-workspace preference
 * names a workspace the user owns, that expression becomes the workspace default and every signal
 * it references is added to the workspace's signal list.
 */
using Seq.Data.Dashboarding;
using Seq.Data.Signals;
using Seq.Data.Users;
using Seq.Features.Signals;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;
using Serilog;

namespace Seq.Data.Workspaces.Migrations;

[Migration(650, "Move user default signals to their default workspace")]
class UserDefaultSignalToWorkspaceDefault : IMigration
{
    public void Apply(DocumentSession session)
    {
        var users = session.LoadAll<User>();
        foreach (var user in users)
        {
            if (user.Preferences.TryGetValue(User.DefaultSignalPreference, out var v) &&
                v is string defaultSignalExpression &&
                !string.IsNullOrWhiteSpace(defaultSignalExpression))
            {
                // Parsing happens before the workspace check, so the expression is parsed even for
                // users whose defaults end up not migrated.
                var parsed = SignalExpressionParser.ParseExpression(defaultSignalExpression);
                
                if (user.Preferences.TryGetValue(User.DefaultWorkspacePreference, out var d) &&
                    d is string defaultWorkspaceId &&
                    !string.IsNullOrWhiteSpace(defaultWorkspaceId) &&
                    session.TryLoad<Workspace>(defaultWorkspaceId, out var workspace) &&
                    workspace.OwnerId == user.Id)
                {
                    // Extend the default workspace to include all the signals referenced by the default signal expression.
                    foreach (var id in parsed.ReferencedSignalIds)
                        if (!workspace.SignalIds.Contains(id))
                            workspace.SignalIds.Add(id);

                    workspace.DefaultSignalExpression = parsed;
                    session.Store(workspace);
                    continue;
                }
                
                // Reached when the workspace preference is missing, blank or not a string, names
                // no stored workspace, or names one owned by someone else; the user's preferences
                // are left unchanged.
                Log.Information("User {UserId} has default signals configured but no default workspace; defaults will not be migrated", user.Id);
            }
        }
    }
}
