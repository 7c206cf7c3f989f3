/*
 * Holds column descriptions and rows, with the rows as jagged arrays of untyped values.
 */
namespace Seq.Api.Model.Diagnostics.Storage {
    public class RowsetPart {
        public ColumnDescriptionPart[] Columns { get; set; }

        public object[][] Rows { get; set; }
    }
}
