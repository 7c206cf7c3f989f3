/*
 * Migration that rewrites each user's view filter with FixExpression. Users without a view filter
 * are skipped, and the non-strict form is cleared whenever the filter is rewritten.
 */
using Flare.Migration;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Users.Migrations
{
	[Migration(602, "modify like clause case in user view filters")]
	class ModifyUserViewFilterLikeCase : IMigration
	{
		public void Apply(DocumentSession session)
		{
			foreach (var user in session.LoadAll<User>())
			{
				if (user.ViewFilter != null &&
					LikeCauseCaseSensitivity.FixExpression(user.ViewFilter.Filter, out var fixedExpression))
				{
					Log.Information("Updating user {UserId} filter from {Before} to {After}", user.Id, user.ViewFilter.Filter, fixedExpression);
					user.ViewFilter.Filter = fixedExpression;
					user.ViewFilter.FilterNonStrict = null;
					session.Update(user);
				}
			}
		}
	}
}
