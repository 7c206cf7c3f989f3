/*
 * Per-user document with recent and pinned search lists. Its id comes from the user id, so user
 * "user-admin" maps to "searchhistory-user-admin".
 */
using System;
using System.Collections.Generic;

namespace Seq.Server.Data.Users;

public class SearchHistory : Document
{
    [Obsolete("Persistence constructor")]
    public SearchHistory()
    {
    }

    public SearchHistory(string userId)
    {
        if (userId == null) throw new ArgumentNullException(nameof(userId));
        Id = IdForUser(userId);
        UserId = userId;
        Recent = new List<string>();
        Pinned = new List<string>();
    }

    public string? UserId { get; set; }
    
    /// <summary>
    /// The persistence constructor leaves both lists null; only the public constructor starts them
    /// empty.
    /// </summary>
    public List<string> Recent { get; set; } = null!;
    
    public List<string> Pinned { get; set; } = null!;

    public static string IdForUser(string userId)
    {
        if (userId == null) throw new ArgumentNullException(nameof(userId));

        return "searchhistory-" + userId;
    }
}
