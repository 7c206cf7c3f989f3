/*
 * Contract that turns a watch into a list of time and count pairs, given a first point start, a
 * step function and an end time.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Data.Documents.Watches;

namespace Seq.Server.Features.Watches
{
	public interface IWatchDataAggregator
    {
		List<Tuple<DateTime, long>> Aggregate(Watch watch, DateTimeOffset firstPointStart, Func<DateTimeOffset, DateTimeOffset> jump, DateTime endUtc);
    }
}
