/*
 * Migration that rewrites the like-clause case in each API key's input filter using
 * LikeCauseCaseSensitivity.FixExpression. Only keys whose filter actually changed are logged and
 * updated; keys with no filter are skipped.
 */
using Flare.Migration;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Inputs.Migrations
{
	[Migration(606, "modify like clause case in API key filters")]
	class ModifyApiKeyFilterLikeCase : IMigration
	{
		public void Apply(DocumentSession session)
		{
			foreach (var key in session.LoadAll<ApiKey>())
			{
				if (key.InputSettings.Filter != null && 
					LikeCauseCaseSensitivity.FixExpression(key.InputSettings.Filter.Filter, out var fixedExpression))
				{
					Log.Information("Updating API key {ApiKeyId} filter from {Before} to {After}", key.Id, key.InputSettings.Filter.Filter, fixedExpression);
					key.InputSettings.Filter.Filter = fixedExpression;
					// The non-strict form is cleared rather than rewritten.
					key.InputSettings.Filter.FilterNonStrict = null;
					session.Update(key);
				}
			}
		}
	}
}
