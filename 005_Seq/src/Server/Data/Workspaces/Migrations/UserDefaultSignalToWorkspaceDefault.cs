/*
 * Migration 650 handles each user with a non-blank string DefaultSignal preference by parsing that
 * preference as a signal expression. The expression moves only if the user's DefaultWorkspaceId
 * names an existing workspace owned by that same user. In that case, the expression's signal ids
 * are added to the workspace and it becomes the workspace's default. Otherwise the case is logged
 * and skipped. User preferences are left unchanged.
 */
using System;
using Seq.Server.Data.Users;
using Seq.Server.Features.Signals;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Workspaces.Migrations;

[Migration(650, "Move user default signals to their default workspace")]
class UserDefaultSignalToWorkspaceDefault : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var (_, user) in session.Enumerate<User>())
        {
            if (user.Preferences.TryGetValue(User.DefaultSignalPreference, out var rawSignalExpression) && 
                rawSignalExpression is string s && !string.IsNullOrWhiteSpace(s))
            {
                var expr = SignalExpressionParser.ParseExpression(s);

                // All four conditions must hold. A missing id, a non-string or blank value, an
                // absent workspace or a different owner each lead to the log branch.
                if (user.Preferences.TryGetValue(User.DefaultWorkspacePreference, out var rawId) &&
                    rawId is string id && !string.IsNullOrWhiteSpace(id) &&
                    session.TryLoad<Workspace>(id, out var ws) &&
                    ws.OwnerId == user.Id) // Belt and braces
                {
                    // Add an individual signal to the workspace if it's not already in the user selection
                    foreach (var signalId in expr.ReferencedSignalIds)
                    {
                        // New ids are appended in expression order, and ids already present are
                        // not duplicated.
                        if (!ws.SignalIds.Contains(signalId))
                            ws.SignalIds.Add(signalId);
                    }

                    ws.DefaultSignalExpression = expr;
                    
                    session.Store(ws);
                }
                else
                {
                    // Also logged when the workspace exists but belongs to someone else, so the
                    // message covers more than a missing workspace.
                    Log.Information("User {UserId} has default signals configured but no default workspace; defaults will not be migrated", user.Id);
                }
            }
        }
    }
}
