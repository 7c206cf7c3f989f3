/*
 * Migration that applies LikeCauseCaseSensitivity.FixExpression to every expression in every chart
 * query of every dashboard. These are the where and having clauses, each group-by element, each
 * measurement value and each alert condition. A single changed flag per dashboard means a
 * dashboard is updated at most once, however many expressions were rewritten.
 */
using Flare.Migration;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Monitoring.Migrations
{
	[Migration(602, "modify like clause case in dashboard expressions")]
	class ModifyDashboardExpressionLikeCase : IMigration
	{
		public void Apply(DocumentSession session)
		{
			foreach (var dashboard in session.LoadAll<Dashboard>())
			{
				var changed = false;
				foreach (var chart in dashboard.Charts)
				{
					foreach (var query in chart.Queries)
					{
						// Only where and having are null-checked. Group-by elements, measurement
						// values and alert conditions go to FixExpression as they are.
						if (query.Where != null && LikeCauseCaseSensitivity.FixExpression(query.Where, out var fixedWhere))
						{
							Log.Information("Updating dashboard {DashboardId} query `where` clause from {Before} to {After}", dashboard.Id, query.Where, fixedWhere);
							query.Where = fixedWhere;
							changed = true;
						}
						if (query.Having != null && LikeCauseCaseSensitivity.FixExpression(query.Having, out var fixedHaving))
						{
							Log.Information("Updating dashboard {DashboardId} query `having` clause from {Before} to {After}", dashboard.Id, query.Having, fixedHaving);
							query.Having = fixedHaving;
							changed = true;
						}
						// An indexed loop is used because the fixed string must be written back
						// into the list slot, which a foreach variable cannot do.
						for (var i = 0; i < query.GroupBy.Count; ++i)
						{
							if (LikeCauseCaseSensitivity.FixExpression(query.GroupBy[i], out var fixedGroup))
							{
								Log.Information("Updating dashboard {DashboardId} query `group by` clause element from {Before} to {After}", dashboard.Id, query.GroupBy[i], fixedGroup);
								query.GroupBy[i] = fixedGroup;
								changed = true;
							}
						}

						foreach (var m in query.Measurements)
						{
							if (LikeCauseCaseSensitivity.FixExpression(m.Value, out var fixedMeasurement))
							{
								Log.Information("Updating dashboard {DashboardId} query measurement from {Before} to {After}", dashboard.Id, m.Value, fixedMeasurement);
								m.Value = fixedMeasurement;
								changed = true;
							}
						}

						foreach (var alert in query.Alerts)
						{
							if (LikeCauseCaseSensitivity.FixExpression(alert.Condition, out var fixedCondition))
							{
								Log.Information("Updating dashboard {DashboardId} alert condition from {Before} to {After}", dashboard.Id, alert.Condition, fixedCondition);
								alert.Condition = fixedCondition;
								changed = true;
							}
						}
					}
				}

				if (changed)
					session.Update(dashboard);
			}
		}
	}
}
