/*
 * Rewrites every stored dashboard so that the signal id lists on the dashboard, its charts and
 * their queries gain a matching signal expression property. Documents are read as dynamic objects,
 * and only dashboards where at least one item changed are serialized and imported back under the
 * same key.
 */
namespace Seq.Server.Data.Dashboarding.Migrations;

using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Draritro.Serialization;
using Serilog;
using Seq.Server.Data.Signals.Expressions;

[Migration(421, "Convert dashboard chart signals to expressions")]
class DashboardSignalIdsToExpressions : IMigration {
    public void Apply(DocumentSession session) {
        var dashboards = session.Enumerate<dynamic>(DraritroDocument.GetIdPrefix<Dashboard>());

        foreach (var dashboardAndId in dashboards) {
            var hasConverted = false;
            // The non-short-circuiting |= still runs each conversion after an earlier one
            // succeeds, and any single success marks the whole dashboard for re-import.
            hasConverted |= ConvertSignalIds(dashboardAndId.Value);
            foreach (var chart in dashboardAndId.Value.Charts) {
                hasConverted |= ConvertSignalIds(chart);
                foreach (var query in chart.Queries) {
                    hasConverted |= ConvertSignalIds(query);
                }
            }

            if (hasConverted) {
                Log.Information("Converting signal expressions on {DashboardId}", dashboardAndId.Key);
                session.Import(dashboardAndId.Key, DraritroSerializer.UnsafeSerialize(dashboardAndId.Value));
            }
        }
    }

    static bool ConvertSignalIds(dynamic item) {
        List<string> ids = new();
        try {
            if (item.SignalIds != null) {
                foreach (string signalId in item.SignalIds) {
                    ids.Add(signalId);
                }
            }
        } catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        
        var expr = SignalExpression.FromIntersectedIds(ids);
        // A null expression leaves the item untouched and reports no change.
        if (expr == null) {
            return false;
        }

        item.SignalExpression = JObject.FromObject(expr);
        return true;
    }
}
