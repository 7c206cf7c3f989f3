/*
 * Contract for building watch history: a volatile build that may return a key, and a complete
 * build that can be cancelled.
 */
using System;
using System.Threading;
using Seq.Server.Data.Documents.Watches;

namespace Seq.Server.Features.Watches
{
	public interface IWatchHistoryBuilder
    {
        Guid? BuildVolatileHistory(Watch unstartedWatch);
		void BuildCompleteHistory(CancellationToken cancel, Watch watch, Guid startBeforeKey);
    }
}
