/*
 * Rewrites stored dashboards so that signal ID lists on the dashboard, on each of its charts and
 * on each chart query become a single signal expression that intersects those IDs. Apply loads
 * each dashboard document as a dynamic object, passes every level to ConvertSignalIds, and stores
 * the dashboard again only if at least one level was converted.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Serilog;
using Seq.Server.Data.Signals.Expressions;

#nullable enable

namespace Seq.Server.Data.Monitoring.Migrations
{
    [Migration(421, "Convert dashboard chart signals to expressions")]
    class DashboardSignalIdsToExpressions : IMigration
    {
        public void Apply(DocumentSession session)
        {
            var entries = session.Enumerate<dynamic>(DraritroDocument.GetIdPrefix<Dashboard>());
            foreach (var (id, dashboard) in entries)
            {
                var converted = false;
                // The call sits on the right of |=, so it still runs for every chart and query
                // after an earlier level has already returned true.
                converted |= ConvertSignalIds(dashboard);

                foreach (var chart in dashboard.Charts)
                {
                    converted |= ConvertSignalIds(chart);

                    foreach (var query in chart.Queries)
                        converted |= ConvertSignalIds(query);
                }
                
                if (!converted)
                    continue;
                
                Log.Information("Converting signal expressions on {DashboardId}", id);
                session.Store(id, dashboard);
            }
        }

        /// <summary>
        /// Returns true only when item has a non-null, non-empty SignalIds list; items with null,
        /// empty or absent SignalIds are left untouched, and SignalIds itself is not removed after
        /// conversion.
        /// </summary>
        static bool ConvertSignalIds(dynamic item)
        {
            var ids = new List<string>();

            try
            {
                if (item.SignalIds != null)
                {
                    foreach (string id in item.SignalIds)
                        ids.Add(id);
                }
            }
            catch (RuntimeBinderException)
            {
                // Dashboards imported from other Seq instances don't contain the SignalIds property
                // due to a bug.
            }
            
            if (!ids.Any())
                return false;

            item.SignalExpression = JObject.FromObject(SignalExpression.FromIntersectedIds(ids));
            return true;
        }
    }
}
