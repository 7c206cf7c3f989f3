/*
 * Pairs a search string with the history action to apply to it.
 */
namespace Seq.Api.Model.Users {
    public class SearchHistoryItemPart {
        public string Search { get; set; }

        public SearchHistoryItemAction Action { get; set; }
    }
}
