/*
 * Holds a column's value string and its label.
 */
namespace Seq.Api.Model.Shared {
    public class ColumnPart {
        public string Value { get; set; }

        public string Label { get; set; }
    }
}
