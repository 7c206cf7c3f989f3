/*
 * What to do with one history item: mark it used, pin it or unpin it.
 */
namespace Seq.Api.Model.Users {
    public enum SearchHistoryItemAction {
        MarkUsed,
        Pin,
        Unpin
    }
}
