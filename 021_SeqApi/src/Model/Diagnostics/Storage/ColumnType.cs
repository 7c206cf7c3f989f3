/*
 * Lists the column types a rowset can declare; Timestamp is 0, so it is the default.
 */
namespace Seq.Api.Model.Diagnostics.Storage {
    public enum ColumnType {
        Timestamp,
        DateTime,
        Integer
    }
}
