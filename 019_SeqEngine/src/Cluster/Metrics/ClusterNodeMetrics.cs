/*
 * Declares the cluster node's metric instruments as static properties, all created from one
 * ScopeMeter built for this class and tagged with the name, unit and description in their
 * attributes. Callers record through these properties directly. The nested record structs supply
 * the tag sets for the typed instruments: each lists its keys in Keys and emits those same keys,
 * with values, from GetAttributes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Internal;

namespace Seq.Engine.Cluster.Metrics;

[MetricsScope(
	"Seq.Cluster.Node",
	"Metrics emitted by Seq when run in a clustered configuration.")]
public static class ClusterNodeMetrics
{
	/// <summary>
	/// Every instrument below is created from this meter, so it must be initialised before them;
	/// static initialisers run in textual order, which is why it is declared first.
	/// </summary>
	static readonly ScopeMeter _meter = new(typeof(ClusterNodeMetrics));

	[MetricInstrument("seq.cluster.heartbeat.duration", Unit = "s")]
	[Description(
		"The time taken for the Seq node to update its state in the shared consensus database.")]
	public static Histogram<FallibleAttributes> HeartbeatDuration { get; } =
		_meter.CreateHistogram<FallibleAttributes>(nameof(HeartbeatDuration));

	/// <summary>
	/// Each check is counted under the outcome its LeadershipAttributes carries, such as one of the
	/// three predefined outcomes below.
	/// </summary>
	[MetricInstrument("seq.cluster.leadership.observations", Unit = "{observation}")]
	[Description("The number of times the Seq node checked the cluster leadership.")]
	public static Int64Counter<LeadershipAttributes> LeadershipObservations { get; } =
		_meter.CreateInt64Counter<LeadershipAttributes>(nameof(LeadershipObservations));

	[MetricInstrument("seq.cluster.membership.size", Unit = "{entry}")]
	[Description(
		"The number of active cluster node entries observed in the shared membership database.")]
	public static Int64Gauge MembershipTableSize { get; } =
		_meter.CreateInt64Gauge(nameof(MembershipTableSize));

	[MetricInstrument("seq.cluster.member.count", Unit = "{node}")]
	[Description("The number of active cluster nodes identified by their name.")]
	public static Int64Gauge ClusterMemberCount { get; } =
		_meter.CreateInt64Gauge(nameof(ClusterMemberCount));

	[MetricInstrument("seq.cluster.membership.cleanups", Unit = "{cleanup}")]
	[Description(
		"The number of times the Seq node cleaned expired cluster members from the shared membership database.")]
	public static Int64Counter MembershipCleaned { get; } =
		_meter.CreateInt64Counter(nameof(MembershipCleaned));

	[MetricInstrument("seq.cluster.node.transitions", Unit = "{transition}")]
	[Description("The number of times the Seq node transitioned between states.")]
	public static Int64Counter<TransitionAttributes> Transitions { get; } =
		_meter.CreateInt64Counter<TransitionAttributes>(nameof(Transitions));
		
	/// <summary>
	/// Carries a single tag; the static instances are ready-made outcomes, e.g. recording with
	/// Vacant emits seq.cluster.leadership.outcome = vacant.
	/// </summary>
	public readonly record struct LeadershipAttributes(string Outcome) : IDeclaredMetricAttributes, IMetricAttributes
	{
		public static LeadershipAttributes LeaseObtained { get; } = new("lease_obtained");
		public static LeadershipAttributes LeaderIdentified { get; } = new("leader_identified");
		public static LeadershipAttributes Vacant { get; } = new("vacant");

		public static IReadOnlyList<string> Keys { get; } = ["seq.cluster.leadership.outcome"];

		public IEnumerable<KeyValuePair<string, object>> GetAttributes()
		{
			return [new KeyValuePair<string, object>("seq.cluster.leadership.outcome", Outcome)];
		}
	}

	/// <summary>
	/// Emits the new state and the previous one as two tags, in the same order that Keys declares
	/// them.
	/// </summary>
	public readonly record struct TransitionAttributes(string State, string PreviousState) : IDeclaredMetricAttributes, IMetricAttributes
	{
		public static IReadOnlyList<string> Keys { get; } = ["seq.cluster.node.state", "seq.cluster.node.previous_state"];

		public IEnumerable<KeyValuePair<string, object>> GetAttributes()
		{
			return
			[
				new KeyValuePair<string, object>("seq.cluster.node.state", State),
				new KeyValuePair<string, object>("seq.cluster.node.previous_state", PreviousState)
			];
		}
	}
}
