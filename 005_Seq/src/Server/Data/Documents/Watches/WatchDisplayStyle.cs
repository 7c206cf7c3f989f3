/*
 * How a watch is shown: as a counter, which is the default, or as a chart.
 */
namespace Seq.Server.Data.Documents.Watches
{
	public enum WatchDisplayStyle
	{
		Counter = 0,
		Chart
	}
}
