using System.ComponentModel;
using Seq.Engine.Storage;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Internal;

namespace Seq.Engine.Queries;

/// <summary>
/// Every instrument below is created through the shared meter and described by the attributes on
/// its property; the instrument name, unit and description come from those attributes rather than
/// from the property name.
/// </summary>
[MetricsScope("Seq.Engine", "Metrics produced by Seq's .NET storage subsystem.")]
public static class EngineMetrics
{
	/// <summary>
	/// Declared before the instrument properties because static initializers run in textual order;
	/// moving it below them would leave the meter null when the first histogram is created.
	/// </summary>
	static readonly ScopeMeter _meter = new(typeof(EngineMetrics));

	/// <summary>
	/// These rate counters carry no instrument attributes; the two time counters feed the computed
	/// daily gauges further down.
	/// </summary>
	public static RateCounter Queries { get; } = new();
	/// <summary>
	/// Recorded in milliseconds, while the gauge that reads it reports seconds, so the gauge
	/// divides by 1000.
	/// </summary>
	public static RateCounter WriteTimeMilliseconds { get; } = new();
	public static RateCounter IndexingTimeMilliseconds { get; } = new();

	/// <summary>
	/// The time taken to execute event queries (such as from Seq's user interface),
	/// including parsing, planning, searching, and the time taken to aggregate and
	/// encode the result.
	/// </summary>
	[MetricInstrument("seq.query.duration", Unit = "s")]
	[Description("The time taken to execute Seq queries, from parsing to the complete result.")]
	public static Histogram<SchemaAttributes> QueryDuration { get; } = _meter.CreateHistogram<SchemaAttributes>();

	/// <summary>The time taken by the storage engine to search for events.</summary>
	[MetricInstrument("seq.search.duration", Unit = "s")]
	[Description("The time taken by the storage engine to search for events.")]
	public static Histogram<SchemaAttributes> SearchDuration { get; } = _meter.CreateHistogram<SchemaAttributes>();

	/// <summary>The time taken by the metrics explorer to search for metric definitions.</summary>
	[MetricInstrument("seq.metrics.definitions.search.duration", Unit = "s")]
	[Description("The time taken by the metrics explorer to search for metric definitions.")]
	public static Histogram<MetricsSearchAttributes> MetricDefinitionsSearchDuration { get; } =
		_meter.CreateHistogram<MetricsSearchAttributes>();

	/// <summary>The time taken by the metrics explorer to search for metric dimensions.</summary>
	[MetricInstrument("seq.metrics.dimensions.search.duration", Unit = "s")]
	[Description("The time taken by the metrics explorer to search for metric dimensions.")]
	public static Histogram<MetricsSearchAttributes> MetricDimensionsSearchDuration { get; } =
		_meter.CreateHistogram<MetricsSearchAttributes>();

	/// <summary>The time taken by the metrics explorer to search for metric dimension values.</summary>
	[MetricInstrument("seq.metrics.dimensions.values.search.duration", Unit = "s")]
	[Description("The time taken by the metrics explorer to search for metric dimension values.")]
	public static Histogram<MetricsSearchAttributes> MetricDimensionValuesSearchDuration { get; } =
		_meter.CreateHistogram<MetricsSearchAttributes>();

	/// <summary>The time taken to commit a batch of events to storage.</summary>
	[MetricInstrument("seq.storage.write.duration", Unit = "s")]
	[Description("The time taken to commit a batch of ingested events to storage.")]
	public static Histogram<FallibleAttributes> WriteDuration { get; } =
		_meter.CreateHistogram<FallibleAttributes>();

	/// <summary>The time taken a batch of events to wait for access to storage.</summary>
	[MetricInstrument("seq.storage.write.queue.duration", Unit = "s")]
	[Description("The time an ingested batch of events waited for the storage write lock.")]
	public static Histogram<FallibleAttributes> WriteQueueDuration { get; } =
		_meter.CreateHistogram<FallibleAttributes>();

	/// <summary>The time taken to execute manual event deletion.</summary>
	[MetricInstrument("seq.storage.delete.duration", Unit = "s")]
	[Description("The time taken to run manual event deletion.")]
	public static Histogram<SchemaAttributes> DeleteDuration { get; } = _meter.CreateHistogram<SchemaAttributes>();

	/// <summary>The time taken to execute storage reclamation processes.</summary>
	[MetricInstrument("seq.storage.reclaim.duration", Unit = "s")]
	[Description("The time taken by each step of reclaiming storage, which removes events as retention policies are applied.")]
	public static Histogram<SchemaAttributes> ReclaimDuration { get; } = _meter.CreateHistogram<SchemaAttributes>();

	/// <summary>The time taken to compute and store an index set.</summary>
	[MetricInstrument("seq.storage.indexing.duration", Unit = "s")]
	[Description("The time taken to compute an index set.")]
	public static Histogram<FallibleAttributes> IndexingDuration { get; } =
		_meter.CreateHistogram<FallibleAttributes>();

	/// <summary>The time taken to coalesce a span of storage into larger files.</summary>
	[MetricInstrument("seq.storage.coalesce.duration", Unit = "s")]
	[Description("The time taken to coalesce a stable span of storage into larger, more efficient files.")]
	public static Histogram<FallibleAttributes> CoalesceDuration { get; } =
		_meter.CreateHistogram<FallibleAttributes>();

	/// <summary>The time spent committing events to disk in the past day.</summary>
	[MetricInstrument("seq.storage.write.time_last_day", Unit = "s")]
	[Description("The time spent committing events to disk in the past day.")]
	public static DoubleComputedGauge WriteTimeLastDay { get; } = _meter.CreateDoubleComputedGauge(
		() => WriteTimeMilliseconds.RatePerDay / 1000.0);

	/// <summary>The time spent computing indexes in the past day, recorded at the completion of each index set.</summary>
	[MetricInstrument("seq.storage.indexing.time_last_day", Unit = "s")]
	[Description("The time spent computing indexes in the past day, recorded at the completion of indexing.")]
	public static DoubleComputedGauge IndexingTimeLastDay { get; } = _meter.CreateDoubleComputedGauge(
		() => IndexingTimeMilliseconds.RatePerDay / 1000.0);

	/// <summary>
	/// Up-down counters must be decremented for every increment, otherwise the queue depth or
	/// subscription count drifts upward permanently.
	/// </summary>
	[MetricInstrument("seq.broadcast.queued_batches", Unit = "{batch}")]
	[Description("The number of event batches waiting in the broadcast channel's input queue.")]
	public static Int64UpDownCounter BroadcastChannelInputQueueBatches { get; } =
		_meter.CreateUpDownCounter("BroadcastChannelInputQueueBatches");

	[MetricInstrument("seq.broadcast.subscriptions", Unit = "{subscription}")]
	[Description("The number of active broadcast channel subscriptions.")]
	public static Int64UpDownCounter BroadcastChannelSubscriptions { get; } =
		_meter.CreateUpDownCounter("BroadcastChannelSubscriptions");

	/// <summary>
	/// Tagged per subscription, so each distinct subscription value produces its own time series.
	/// </summary>
	[MetricInstrument("seq.broadcast.dropped_events", Unit = "{event}")]
	[Description("The number of events dropped because a broadcast channel subscriber fell too far behind.")]
	public static Int64Counter<SubscriptionAttributes> BroadcastDroppedEvents { get; } =
		_meter.CreateInt64Counter<SubscriptionAttributes>();
	
	/// <summary>
	/// Carries only an optional error type; a successful search records no attributes at all.
	/// </summary>
	public readonly record struct MetricsSearchAttributes(string ErrorType = null) : IErrorMetricAttributes<MetricsSearchAttributes>
	{
		/// <summary>
		/// Returns a copy, leaving the original record struct unchanged.
		/// </summary>
		public MetricsSearchAttributes WithErrorType(string errorType) => this with { ErrorType = errorType };

		public IEnumerable<KeyValuePair<string, object>> GetAttributes()
		{
			// Omitted rather than emitted as null, so success and failure measurements differ only
			// by the presence of "error.type".
			if (ErrorType is not null)
				yield return new KeyValuePair<string, object>("error.type", ErrorType);
		}
		/// <summary>
		/// Lists every key that may appear, including "error.type", even though it is yielded only
		/// on failure.
		/// </summary>
		public static IReadOnlyList<string> Keys { get; } = ["error.type"];
	}

	/// <summary>
	/// The subscription value is always emitted, even when it is null.
	/// </summary>
	public readonly record struct SubscriptionAttributes(string Subscription) : IDeclaredMetricAttributes
	{
		public IEnumerable<KeyValuePair<string, object>> GetAttributes() =>
			[new KeyValuePair<string, object>("seq.broadcast.subscription", Subscription)];
		
		public static IReadOnlyList<string> Keys { get; } = ["seq.broadcast.subscription"];
	}
	
	/// <summary>
	/// Schema is required and has no default, so a default-constructed instance carries the enum's
	/// zero value.
	/// </summary>
	public readonly record struct SchemaAttributes(
		StorageSchema Schema,
		string ErrorType = null) : IErrorMetricAttributes<SchemaAttributes>
	{
		public SchemaAttributes WithErrorType(string errorType) => this with { ErrorType = errorType };

		public SchemaAttributes WithSchema(StorageSchema schema) => this with { Schema = schema };

		public IEnumerable<KeyValuePair<string, object>> GetAttributes()
		{
			// Any schema other than Stream or Series, including unrecognised values, is reported
			// as "none" rather than throwing.
			var schema = Schema switch
			{
				StorageSchema.Stream => "stream",
				StorageSchema.Series => "series",
				_ => "none"
			};
			
			// The schema tag is always present, so every measurement can be split by schema even
			// when the error type is absent.
			yield return new KeyValuePair<string, object>("seq.storage.schema", schema);
			if (ErrorType is not null) yield return new KeyValuePair<string, object>("error.type", ErrorType);
		}

		public static IReadOnlyList<string> Keys { get; } = ["seq.storage.schema", "error.type"];
	}
}
