/*
 * Bridges System.Diagnostics.Metrics instruments from one named meter into this library's Metric
 * records. A MeterListener is told as instruments are published, and each instrument from that
 * meter that InstrumentMapping accepts gets an InstrumentSeries. The series is handed to the
 * listener as that instrument's state, and it aggregates measurements per combination of the
 * configured attribute keys. ReadMetrics polls observable instruments, snapshots the instrument
 * list under a lock and flattens every series into Metrics, and Dispose stops the listener.
 */
using System.Diagnostics.Metrics;

namespace Seq.Engine.Diagnostics.Metrics.Interop;

/// <summary>
/// Useful to bridge between this library and third-party libraries / code that emit System.Diagnostics.Metrics aka "Meters".
/// </summary>
public sealed class SystemDiagnosticsMetricsSource : IMetricsSource, IDisposable
{
    public SystemDiagnosticsMetricsSource(string meterName, params IReadOnlyCollection<string> attributeKeys)
    {
        MeterName = meterName;
        AttributeKeys = attributeKeys;

        var keys = attributeKeys.ToArray();
        _meterListener = MeasurementRecorder.CreateListener();

        // Also runs for instruments that already exist when Start is called. Instruments sharing a
        // name reuse one series, so their measurements merge.
        _meterListener.InstrumentPublished += (Instrument instrument, MeterListener listener) =>
        {
            if (instrument.Meter.Name != meterName || !InstrumentMapping.TryCreate(instrument, out var mapping))
                return;

            InstrumentSeries series;
            using (_sync.EnterScope())
            {
                var existing = _instruments.FirstOrDefault(i => i.Name == instrument.Name);
                if (existing != null)
                {
                    // A name that reappears with a different mapping is ignored, and its
                    // measurements are never enabled.
                    if (existing.Mapping != mapping)
                        return; // unexpected
                    series = existing;
                }
                else
                {
                    series = new(instrument, mapping, keys);

                    // Copy-on-write: a new list replaces the old one, so a reader holding an
                    // earlier snapshot can enumerate it without the lock.
                    _instruments = [.. _instruments, series];
                }
            }

            // Enabled outside the lock, with the series passed as this instrument's listener
            // state.
            listener.EnableMeasurementEvents(instrument, series);
        };

        _meterListener.Start();
    }


    public string MeterName { get; }
    public IReadOnlyCollection<string> AttributeKeys { get; }


    public IEnumerable<Metric> ReadMetrics()
    {
        // Observable instruments report only when asked, so they are polled before the series are
        // read.
        _meterListener.RecordObservableInstruments();

        IReadOnlyList<InstrumentSeries> instruments;
        using (_sync.EnterScope())
        {
            instruments = _instruments;
        }
        return instruments.SelectMany(instrument => instrument.ReadMetrics()).ToList();
    }
    /// <summary>
    /// Ignores the metric it is given and polls every observable instrument.
    /// </summary>
    public void Refresh(Metric metric) => _meterListener.RecordObservableInstruments();

    public void Dispose()
    {
        _meterListener.Dispose();
    }


    private readonly MeterListener _meterListener;

    private readonly System.Threading.Lock _sync = new();
    /// <summary>
    /// Never changed in place, only replaced while holding _sync.
    /// </summary>
    private IReadOnlyList<InstrumentSeries> _instruments = new InstrumentSeries[0];




    /// <summary>
    /// Attribute set for one series, with values matched by index to the configured keys and null
    /// meaning the tag was absent. The hash covers only the values.
    /// </summary>
    private sealed class TagAttributes : IMetricAttributes, IEquatable<TagAttributes>
    {
        public TagAttributes(string[] keys, object[] values)
        {
            _keys = keys;
            _values = values;

            var hash = new HashCode();
            foreach (var value in values)
                hash.Add(value);
            _hashCode = hash.ToHashCode();
        }

        /// <summary>
        /// Maps tag values onto a few types so that equal values of different numeric types share a
        /// series. For example, int 5 and long 5 both become long 5, and float 1.5f becomes double
        /// 1.5.
        /// </summary>
        public static object Normalize(object value)
            => value switch
            {
                string s => s,
                long l => l,
                double d => d,
                bool b => b,

                // The following types are all equivalent to one of the above,
                // however, only some can cleanly result in a change in type.
                byte or sbyte or short or ushort or int or uint => Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture),
                float f => (double)f,

                // Everything else just gets converted to a stringified value.
                // This makes it a bit more convenient for any consumer.
                //
                // This attempts to be compatible with .NET Metrics while avoiding the issue where
                // a base class `object.ToString()` is used instead of a possibly more relevant derived one.

                System.IFormattable formattable
                    => formattable.ToString(format: null, System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString() ?? "",
            };

        public IEnumerable<KeyValuePair<string, object>> GetAttributes()
        {
            // Absent tags (null slots) are skipped, so the all-null instance yields no attributes.
            for (int i = 0; i < _keys.Length; i++)
            {
                var value = _values[i];
                if (value != null)
                    yield return new(_keys[i], value);
            }
        }

        public bool Equals(TagAttributes? other)
        {
            if (other == null)
                return false;

            // Compares the cheap hash first, then the keys by reference or element by element,
            // then the values with their Equals, so a boxed long 5 equals another boxed long 5.
            return _hashCode == other._hashCode
                && (_keys == other._keys || _keys.AsSpan().SequenceEqual(other._keys))
                && _values.AsSpan().SequenceEqual(other._values);
        }
        public override bool Equals(object? obj) => obj is TagAttributes o && Equals(o);

        public override int GetHashCode() => _hashCode;

        private readonly string[] _keys;
        private readonly object[] _values;
        private readonly int _hashCode;
    }

    /// <summary>
    /// Aggregates one instrument's measurements per TagAttributes, using the stored value type
    /// chosen from its mapping.
    /// </summary>
    private sealed class InstrumentSeries : MeasurementRecorder
    {
        public string Name => _instrument.Name;
        public InstrumentMapping Mapping => _mapping;

        public InstrumentSeries(Instrument instrument, InstrumentMapping mapping, string[] attributeKeys)
        {
            // Measure as int64 since it's faster (less allocating), if we're gathering ints and our computation is an "interval" of Adding
            // (as opposed to a "point-in-time" measurement)
            _series = new(() => mapping switch
            {
                { Aggregation: MeasurementAggregation.Distribution } => new StoredHistogramMetricValue(),
                { IsFloatingPoint: true } => new StoredDoubleMetricValue(0d),
                _ => new StoredInt64MetricValue(0),
            }, MetricSeries.DefaultLimit);

            _instrument = instrument;
            _mapping = mapping;
            _attributeKeys = attributeKeys;
            // A shared all-null attribute set, returned when no configured key carries a value,
            // which avoids an allocation on each measurement.
            _noAttributes = new(_attributeKeys, new object[_attributeKeys.Length]);
        }

        /// <summary>
        /// Integer measurements go straight into an int64 series. Histogram and double series
        /// convert them and use the double overload. Sum aggregation adds and anything else keeps
        /// the latest value: 3 then 4 gives 7 under Sum, and 4 otherwise.
        /// </summary>
        public override void Record(long measurement, ReadOnlySpan<KeyValuePair<string, object?>> tags)
        {
            if (_series[ToAttributes(tags)] is StoredInt64MetricValue metric)
            {
                if (_mapping.Aggregation == MeasurementAggregation.Sum)
                    metric.Add(measurement);
                else
                    metric.Set(measurement);
            }
            else
                Record((double)measurement, tags);
        }

        /// <summary>
        /// Histograms record every value, and double series add or set as above. An int64 series
        /// gets the value truncated to long, so 2.9 counts as 2.
        /// </summary>
        public override void Record(double measurement, ReadOnlySpan<KeyValuePair<string, object?>> tags)
        {
            var series = _series[ToAttributes(tags)];

            if (series is StoredHistogramMetricValue histogram)
            {
                histogram.Record(measurement);
                return;
            }

            if (series is StoredDoubleMetricValue counter)
            {
                if (_mapping.Aggregation == MeasurementAggregation.Sum)
                    counter.Add(measurement);
                else
                    counter.Set(measurement);
                return;
            }

            if (series is StoredInt64MetricValue)
                Record((long)measurement, tags);
        }

        /// <summary>
        /// Tags with unconfigured keys or null values are dropped, and a repeated key keeps its
        /// last value. With keys [route, status] and tags status=200 and host=a, the result is
        /// [null, 200L].
        /// </summary>
        private TagAttributes ToAttributes(ReadOnlySpan<KeyValuePair<string, object?>> tags)
        {
            object?[]? mismatchedValues = null;
            foreach (var (key, value) in tags)
            {
                var i = Array.IndexOf(_attributeKeys, key);
                if (i >= 0 && value != null)
                {
                    mismatchedValues ??= new object[_attributeKeys.Length];
                    mismatchedValues[i] = TagAttributes.Normalize(value);
                }
            }
            if (mismatchedValues != null)
            {
                return new(_attributeKeys, mismatchedValues!);
            }

            // Fast path
            return _noAttributes;
        }

        /// <summary>
        /// Each recorded series becomes a Metric scoped by meter name and named by instrument, and
        /// a missing description becomes an empty string.
        /// </summary>
        public IEnumerable<Metric> ReadMetrics()
            => _series.Recorded.Select(series => new Metric(_instrument.Meter.Name, _instrument.Name, _mapping.Kind, _instrument.Description ?? "", series.Value, _instrument.Unit, series.Key));

        private readonly Instrument _instrument;
        private readonly InstrumentMapping _mapping;
        private readonly string[] _attributeKeys;
        private readonly TagAttributes _noAttributes;
        private readonly MetricSeries<TagAttributes, MetricValue> _series;
    }
}
