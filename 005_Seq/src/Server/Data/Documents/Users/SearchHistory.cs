/*
 * Per-user document holding lists of recent and pinned search strings, stored under an id built
 * from the user id.
 */
using System;
using System.Collections.Generic;

namespace Seq.Server.Data.Documents.Users
{
    public class SearchHistory : Document
    {
        [Obsolete("Persistence constructor")]
        public SearchHistory() { }

        public SearchHistory(string userId)
        {
            // Only null is refused; blank user ids are accepted.
            if (userId == null)
                throw new ArgumentNullException(nameof(userId));

            // For example, "user-7" gives "searchhistory-user-7", so each user maps to one history
            // id.
            Id = IdForUser(userId);
            UserId = userId;
            Recent = new List<string>();
            Pinned = new List<string>();
        }

        public string UserId { get; set; }
        public List<string> Recent { get; set; }
        public List<string> Pinned { get; set; }

        public static string IdForUser(string userId)
        {
            if (userId == null)
                throw new ArgumentNullException(nameof(userId));
            return $"searchhistory-{userId}";
        }
    }
}
