/*
 * Lists two join kinds; Left is 0, so it is the default.
 */
namespace Seq.Api.Model.Shared {
    public enum JoinKind {
        Left,
        CrossJoinLateral
    }
}
