/*
 * Lists the kinds of item an index can cover; Signal is 0, so it is the default.
 */
namespace Seq.Api.Model.Indexes {
    public enum IndexedEntityType {
        Signal,
        ExpressionProperty,
        Alert
    }
}
