/*
 * Migration that applies FixExpression to each filter of every signal. When at least one filter
 * changed, the signal is updated once.
 */
using Flare.Migration;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Signals.Migrations
{
	[Migration(602, "modify like clause case in signal filters")]
	class ModifySignalFilterLikeCase : IMigration
	{
		public void Apply(DocumentSession session)
		{
			foreach (var signal in session.LoadAll<Signal>())
			{
				var changed = false;
				foreach (var filter in signal.Filters)
				{
					if (LikeCauseCaseSensitivity.FixExpression(filter.Filter, out var fixedFilter))
					{
						Log.Information("Updating signal {SignalId} filter from {Before} to {After}", signal.Id, filter, fixedFilter);
						filter.Filter = fixedFilter;
						// As with the other filter migrations, the non-strict form is cleared
						// rather than rewritten.
						filter.FilterNonStrict = null;
						changed = true;
					}
				}

				if (changed)
				{
					session.Update(signal);
				}
			}

		}
	}
}
