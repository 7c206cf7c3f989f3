/*
 * Migration that rewrites saved SQL queries. It uses FixQuery on the whole query text rather than
 * FixExpression, and updates only the queries that changed.
 */
using Flare.Migration;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.SqlQueries.Migrations
{
	[Migration(602, "modify like clause case in saved queries")]
	class ModifySavedQueryLikeCase : IMigration
	{
		public void Apply(DocumentSession session)
		{
			foreach (var query in session.LoadAll<SqlQuery>())
			{
				if (LikeCauseCaseSensitivity.FixQuery(query.Sql, out var fixedQuery))
				{
					Log.Information("Updating saved query {SqlQueryId} from {Before} to {After}", query.Id, query.Sql, fixedQuery);
					query.Sql = fixedQuery;
					session.Update(query);
				}
			}
		}
	}
}
