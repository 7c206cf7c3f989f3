/*
 * Holds one column's name, its encoding name, a count and its size in bytes.
 */
namespace Seq.Api.Model.Diagnostics.ColumnStore {
    public class ColumnStatisticsPart {
        public string Name { get; set; }

        public string Encoding { get; set; }

        public ulong Count { get; set; }

        public ulong SizeBytes { get; set; }
    }
}
