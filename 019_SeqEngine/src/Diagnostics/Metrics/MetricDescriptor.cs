/*
 * An immutable metric description; record equality compares AttributeKeys by list reference, not
 * by contents.
 */
using Seq.Engine.Diagnostics.Metrics.Interop;

namespace Seq.Engine.Diagnostics.Metrics;

public sealed record MetricDescriptor(
    string Scope,
    string Name,
    MetricKind Kind,
    string Description,
    string Unit,
    IReadOnlyList<string> AttributeKeys
);
