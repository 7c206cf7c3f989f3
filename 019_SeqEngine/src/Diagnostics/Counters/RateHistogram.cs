/*
 * Holds evenly spaced counts starting at MeasuredFrom, and can regroup them into coarser buckets
 * by summing runs of adjacent measurements.
 */
using System.Runtime.CompilerServices;

namespace Seq.Engine.Diagnostics.Counters;

public class RateHistogram
{
	public DateTime MeasuredFrom { get; }
	public TimeSpan MeasurementInterval { get; }
	public long[] Measurements { get; }

	public RateHistogram(DateTime measuredFrom, TimeSpan measurementInterval, long[] measurements)
	{
		MeasuredFrom = measuredFrom;
		MeasurementInterval = measurementInterval;
		Measurements = measurements ?? throw new ArgumentNullException(nameof(measurements));
	}

	public RateHistogram ToMeasurementInterval(TimeSpan targetInterval)
	{
		// The target must be nonzero, no finer than the current interval and an exact multiple of
		// it; e.g. with five-minute buckets, one hour is accepted but seven minutes is rejected.
		if (targetInterval.Ticks == 0 || targetInterval < MeasurementInterval ||
			targetInterval.Ticks % MeasurementInterval.Ticks != 0)
			throw new ArgumentException("Target interval must be a multiple of MeasurementInterval");

		var originalBucketsPerTargetBucket = Convert.ToInt32(targetInterval.Ticks / MeasurementInterval.Ticks);
		// E.g. 288 five-minute buckets regrouped to 35 minutes give 7 per target bucket and 41
		// target buckets. The one leftover trailing bucket is dropped, and MeasuredFrom stays the
		// same.
		var targetBuckets = Measurements.Length / originalBucketsPerTargetBucket; // remainder is skipped
		var targetBucketArray = new long[targetBuckets];
		
		for (int i = 0; i < targetBuckets; i++)
		{
			targetBucketArray[i] = RuntimeHelpers
				.GetSubArray(Measurements, new Range(i * originalBucketsPerTargetBucket, i*originalBucketsPerTargetBucket + originalBucketsPerTargetBucket))
				.Sum();
		}

		return new RateHistogram(MeasuredFrom, targetInterval, targetBucketArray);
	}
}
