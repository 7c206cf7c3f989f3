/*
 * Holds per-minute input counts: arrived and ingested events as ints, and ingested bytes and
 * invalid payloads as longs.
 */
namespace Seq.Api.Model.Inputs {
    public class InputMetricsPart {
        public int ArrivedEventsPerMinute { get; set; }

        public int IngestedEventsPerMinute { get; set; }

        public long IngestedBytesPerMinute { get; set; }

        public long InvalidPayloadsPerMinute { get; set; }
    }
}
