/*
 * Per-user document of recent and pinned searches, stored under an id derived from the user's id.
 */
using System;
using System.Collections.Generic;

namespace Seq.Data.Users;

public class SearchHistory : Document
{
    [Obsolete("Persistence constructor")]
    public SearchHistory()
    {
    }
        
    public SearchHistory(string userId)
    {
        if (userId == null) throw new ArgumentNullException(nameof(userId));

        // The id is "searchhistory-" plus the user id, so user "user-1" maps to
        // "searchhistory-user-1" and can be rebuilt from the user id alone.
        Id = IdForUser(userId);
        UserId = userId;
        Recent = new List<string>();
        Pinned = new List<string>();
    }

    public string? UserId { get; set; }
    public List<string> Recent { get; set; } = null!;
    public List<string> Pinned { get; set; } = null!;

    public static string IdForUser(string userId)
    {
        if (userId == null) throw new ArgumentNullException(nameof(userId));

        return "searchhistory-" + userId;
    }
}
