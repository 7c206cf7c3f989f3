/*
 * A per-user document mapping watched signal ids to entries that record whether the user created
 * each signal. Its id is derived from the user id. SetForUser loads or creates a user's list,
 * merges in ids and stores it in the session.
 */
using Draritro;
using Draritro.Documents;

using Seq.Server.Data.Users;

namespace Seq.Server.Data.Signals.Legacy;

[Obsolete("Replaced by Workspaces")]
public class UserSignalList : Document
{
    [Obsolete("Persistence constructor")]
    public UserSignalList()
    {
    }

    /// <summary>
    /// A blank user id throws here, with ArgumentNullException even for empty or whitespace input.
    /// </summary>
    public UserSignalList(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentNullException(nameof(userId));

        // The document id and UserId are both derived from the same input, which keeps MakeIdFor
        // lookups consistent with stored lists.
        Id = MakeIdFor(userId);
        UserId = userId;

        WatchedSignals = new();
    }

    public string? UserId { get; set; }
    public Dictionary<string, UserWatchedSignal>? WatchedSignals { get; set; }

    /// <summary>
    /// Add, Remove and Contains all require WatchedSignals to be populated, as the main constructor
    /// does.
    /// </summary>
    public void Add(string signalId, bool isCreator)
    {
        if (signalId == null) throw new ArgumentNullException(nameof(signalId));

        // An existing entry is kept unchanged, including its isCreator flag, so repeated adds are
        // no-ops. Keys use the dictionary's default case-sensitive comparison.
        if (!WatchedSignals!.ContainsKey(signalId))
            WatchedSignals.Add(signalId, new(signalId, isCreator));
    }

    public void Remove(string signalId)
    {
        if (signalId == null) throw new ArgumentNullException(nameof(signalId));

        WatchedSignals!.Remove(signalId);
    }

    public bool Contains(string signalId)
    {
        if (signalId == null) throw new ArgumentNullException(nameof(signalId));

        return WatchedSignals!.ContainsKey(signalId);
    }

    public static string MakeIdFor(string userId)
    {
        if (userId == null) throw new ArgumentNullException(nameof(userId));

        // For example, a user id of "u1" gives "usersignallist-u1".
        return $"usersignallist-{userId}";
    }

    public static void SetForUser(DocumentSession session, User user, string[] watchedSignalIds)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));
        if (user == null) throw new ArgumentNullException(nameof(user));
        if (watchedSignalIds == null) throw new ArgumentNullException(nameof(watchedSignalIds));

        // With an empty array, nothing is loaded or stored and no list is created.
        if (watchedSignalIds.Length == 0)
            return;

        var id = MakeIdFor(user.Id!);
        // Reuses the stored list when one exists, so existing entries and their creator flags
        // survive the merge.
        if (!session.TryLoad<UserSignalList>(id, out var dsle))
            dsle = new(user.Id!);

        foreach (var dsId in watchedSignalIds)
        {
            // Merged ids are recorded as not created by the user.
            dsle.Add(dsId, false);
        }

        // Storing in the session persists both newly created and updated lists.
        session.Store(dsle);
    }
}

/// <summary>
/// An entry in a user's watched-signal dictionary.
/// </summary>
public class UserWatchedSignal
{
    [Obsolete("Persistence constructor")]
    public UserWatchedSignal()
    {
    }

    public UserWatchedSignal(string signalId, bool isCreator)
    {
        IsCreator = isCreator;
        SignalId = signalId;
    }

    public string? SignalId { get; set; }
    public bool    IsCreator { get; set; }
}
