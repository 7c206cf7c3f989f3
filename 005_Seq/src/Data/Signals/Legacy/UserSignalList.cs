/*
 * Keeps one stored list of watched signal ids per user, under a document id built from the user
 * id. Add and Remove keep WatchedSignals keyed by signal id. SetForUser loads or creates a user's
 * list, merges the given ids into it and stores it through the session.
 */
using Seq.Data.Users;
using Seq.Metastore;

namespace Seq.Data.Signals.Legacy;

[Obsolete("Replaced by Workspaces")]
public class UserSignalList : Document
{
    [Obsolete("Persistence constructor")]
    public UserSignalList() {}

    public UserSignalList(string userId)
    {
        // Blank ids are rejected here, while MakeIdFor only rejects null.
        if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentNullException(nameof(userId));

        Id = MakeIdFor(userId);
        UserId = userId;
        WatchedSignals = new Dictionary<string, UserWatchedSignal>();
    }

    public string UserId { get; set; }
    
    public Dictionary<string, UserWatchedSignal> WatchedSignals { get; set; }
    
    /// <summary>
    /// Adding an id that is already present does nothing, so the existing entry and its IsCreator
    /// flag are kept.
    /// </summary>
    public void Add(string signalId, bool isCreator = false)
    {
        if (signalId == null) throw new ArgumentNullException(nameof(signalId));

        if (!WatchedSignals.ContainsKey(signalId))
            WatchedSignals.Add(signalId, new UserWatchedSignal(signalId, isCreator));
    }

    public void Remove(string signalId)
    {
        if (signalId == null) throw new ArgumentNullException(nameof(signalId));

        WatchedSignals.Remove(signalId);
    }

    public bool Contains(string signalId)
    {
        if (signalId == null) throw new ArgumentNullException(nameof(signalId));

        return WatchedSignals.ContainsKey(signalId);
    }

    /// <summary>
    /// For user id "42" this gives "usersignallist-42". SetForUser and the migrations use it to
    /// find the list to load.
    /// </summary>
    public static string MakeIdFor(string userId)
    {
        if (userId == null) throw new ArgumentNullException(nameof(userId));

        return "usersignallist-" + userId;
    }

    public static void SetForUser(DocumentSession session, User user, string[] watchedSignalIds)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));
        if (user == null) throw new ArgumentNullException(nameof(user));
        if (watchedSignalIds == null) throw new ArgumentNullException(nameof(watchedSignalIds));

        // An empty array returns before anything is loaded or stored, so no list is created.
        if (watchedSignalIds.Length == 0) return;
        
        var userSignalListId = UserSignalList.MakeIdFor(user.Id);

        if (!session.TryLoad(userSignalListId, out UserSignalList list))
            list = new UserSignalList(user.Id);

        foreach (var signalId in watchedSignalIds)
            list.Add(signalId, false);

        session.Store(list);
    }
}
