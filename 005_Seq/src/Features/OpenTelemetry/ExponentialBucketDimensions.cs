namespace Seq.Features.OpenTelemetry;

/// <summary>
/// The bounds of one exponential histogram bucket, and its arithmetic midpoint.
/// </summary>
public readonly record struct ExponentialBucketDimensions(decimal From, decimal To, decimal Midpoint);
