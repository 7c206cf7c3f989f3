/*
 * Reads and changes one search history document per user through a document session. GetHistory
 * only loads, and it returns empty lists when the user has no document. MarkUsed, Pin and Unpin
 * all go through Update, which loads the document or creates it, applies the change and stores it
 * back. Clear drops the whole document.
 */
using System;
using System.Collections.Generic;
using Seq.Data.Users;
using Seq.Metastore;

namespace Seq.Features.History;

/// <summary>
/// Each user's recently used and pinned searches, kept in the user's one search history document.
/// The most recent search comes first, and only the latest few are retained.
/// </summary>
class UserSearchHistory
{
    public const int RetainedRecentSearches = 10;

    public void GetHistory(Lazy<DocumentSession> session, string userId, out List<string> recent, out List<string> pinned)
    {
        var history = session.Value.Load<SearchHistory>(SearchHistory.IdForUser(userId));
        recent = history?.Recent ?? new List<string>();
        pinned = history?.Pinned ?? new List<string>();
    }

    public void MarkUsed(Lazy<DocumentSession> session, string userId, string search)
    {
        Update(session.Value, userId, history =>
        {
            // Removing before inserting at the front moves a repeated search forward instead of
            // duplicating it: with [a, b, c], using b gives [b, a, c].
            history.Recent.Remove(search);
            history.Recent.Insert(0, search);
            // Once there are eleven entries, the one at index 10 (the oldest) is cut.
            if (history.Recent.Count > RetainedRecentSearches)
                history.Recent.RemoveRange(RetainedRecentSearches, history.Recent.Count - RetainedRecentSearches);
        });
    }

    public void Pin(DocumentSession session, string userId, string search)
    {
        Update(session, userId, history =>
        {
            // Pinning a search that is already pinned leaves the list unchanged.
            if (!history.Pinned.Contains(search))
                history.Pinned.Add(search);
        });
    }

    public void Unpin(DocumentSession session, string userId, string search)
    {
        Update(session, userId, history => history.Pinned.Remove(search));
    }

    public void Clear(DocumentSession session, string userId)
    {
        session.Remove<SearchHistory>(SearchHistory.IdForUser(userId));
    }

    static void Update(DocumentSession session, string userId, Action<SearchHistory> change)
    {
        // The first change for a user creates the document.
        var history = session.Load<SearchHistory>(SearchHistory.IdForUser(userId)) ?? new SearchHistory(userId);
        change(history);
        session.Store(history);
    }
}
