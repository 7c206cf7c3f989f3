/*
 * Per-user document recording which signals a user watches, stored under an id derived from the
 * user id so it can be loaded directly. The dictionary maps each signal id to a UserWatchedSignal
 * entry, and Add, Remove and Contains wrap it with null checks. SetForUser loads or creates a
 * user's list, appends watched ids and stores it back under that same id.
 */
using System;
using System.Collections.Generic;
using Draritro;
using Seq.Server.Data.Documents.Users;

namespace Seq.Server.Data.Documents.Signals
{
    public class UserSignalList : Document
    {
        [Obsolete("Persistence constructor")]
        public UserSignalList()
        {
        }

        public UserSignalList(string userId)
        {
            // Null, empty and whitespace ids all raise ArgumentNullException here.
            if (string.IsNullOrWhiteSpace(userId))
                throw new ArgumentNullException(nameof(userId));

            Id = MakeIdFor(userId);
            UserId = userId;
            WatchedSignals = new Dictionary<string, UserWatchedSignal>();
        }

        public string UserId { get; set; }

        /// <summary>
        /// Callers outside persistence get an obsolete warning; Add, Remove and Contains are the
        /// members that read and change it.
        /// </summary>
        [Obsolete("Persistence only")] public Dictionary<string, UserWatchedSignal> WatchedSignals { get; set; }

        public void Add(string signalId, bool isCreator)
        {
            if (signalId == null)
                throw new ArgumentNullException(nameof(signalId));

            // Dictionary.Add throws when the signal id is already present, so the same signal
            // cannot be added twice.
            WatchedSignals.Add(signalId, new UserWatchedSignal(signalId, isCreator));
        }

        public void Remove(string signalId)
        {
            if (signalId == null)
                throw new ArgumentNullException(nameof(signalId));

            // Removing an id that is not present does nothing.
            WatchedSignals.Remove(signalId);
        }

        public bool Contains(string signalId)
        {
            if (signalId == null)
                throw new ArgumentNullException(nameof(signalId));

            return WatchedSignals.ContainsKey(signalId);
        }

        public static string MakeIdFor(string userId)
        {
            if (userId == null)
                throw new ArgumentNullException(nameof(userId));

            // For example, user id "user-7" yields "usersignallist-user-7".
            return "usersignallist-" + userId;
        }

        public static void SetForUser(IDocumentSession session, User user, string [] watchedSignalIds)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            if (watchedSignalIds == null)
                throw new ArgumentNullException(nameof(watchedSignalIds));

            // An empty array returns before touching the session, so no list is created for the
            // user.
            if (watchedSignalIds.Length == 0)
                return;

            var id = MakeIdFor(user.Id);
            if (!session.TryLoad( id, out UserSignalList signalList))
                signalList = new UserSignalList(user.Id);

            // Every id is added as not created by this user; an id already in a loaded list makes
            // Add throw before anything is stored.
            foreach (var signalId in watchedSignalIds)
                signalList.Add(signalId, false);

            // Writes the list under the id it was loaded from or created with.
            session.Store(id, signalList, false);
        }
    }
}
