/*
 * Holds a value string, a label string and a case-insensitivity flag, all settable.
 */
namespace Seq.Api.Model.Alerting {
    public class GroupingColumnPart {
        public string Value { get; set; }

        public string Label { get; set; }

        public bool IsCaseInsensitive { get; set; }
    }
}
