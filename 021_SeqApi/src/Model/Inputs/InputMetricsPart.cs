namespace Seq.Api.Model.Inputs {
    public class InputMetricsPart {
        public int ArrivedEventsPerMinute { get; set; }

        public int IngestedEventsPerMinute { get; set; }

        public int IngestedBytesPerMinute { get; set; }

        public int InvalidPayloadsPerMinute { get; set; }
    }
}
