/*
 * One fixed-histogram bucket; the first has null from, the last null to.
 */
namespace Seq.Features.OpenTelemetry;

readonly record struct SeqHistogramFixedBucket(decimal? from, decimal? to, ulong count);
