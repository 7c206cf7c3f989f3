/*
 * Lists the four node kinds a SignalExpressionPart tree can hold.
 */
namespace Seq.Api.Model.Signals {
    public enum SignalExpressionKind {
        Signal,
        Intersect,
        Union,
        Concrete
    }
}
