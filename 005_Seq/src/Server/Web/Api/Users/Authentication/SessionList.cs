/*
 * Keeps login sessions in a DraritroDB document store, with an in-memory dictionary keyed by
 * session token in front of it. Starting a session stores and caches it, then sweeps expired
 * cached sessions from both places. A lookup fills the cache from the store on a miss; revoke and
 * clear remove sessions from both. One lock serializes every public operation, so cache and store
 * changes for a call happen together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draritro;
using Seq.Server.Data.Documents.Users;

namespace Seq.Server.Web.Api.Users.Authentication
{
    public class SessionList
    {
        readonly DraritroDB _draritro;
        readonly object _lock = new object();
        /// <summary>
        /// Keyed by token, while the store is keyed by session Id; AuthSession.IdFromToken maps one
        /// to the other on a cache miss.
        /// </summary>
        readonly Dictionary<string, AuthSession> _cache = new Dictionary<string, AuthSession>();

        public SessionList(DraritroDB draritro)
        {
            _draritro = draritro;
        }

        public AuthSession StartSession(string userId)
        {
            var session = new AuthSession(userId, DateTime.UtcNow.Add(AuthSession.DefaultExpiry));

            lock (_lock)
            {
                using (var draritro = _draritro.BeginSession(false, "session start"))
                {
                    draritro.Store(session.Id, session);
                    // Dictionary.Add throws if the token is already cached.
                    _cache.Add(session.Token, session);

                    // Only sessions present in the cache are swept, so expired sessions that were
                    // never loaded stay in the store. ToList copies the matches, which lets the
                    // dictionary be changed inside the loop.
                    foreach (var expired in _cache.Values.Where(s => s.ExpiresAtUtc < DateTime.UtcNow).ToList())
                    {
                        _cache.Remove(expired.Token);
                        draritro.Remove(expired.Id);
                    }
                }
            }

            return session;
        }

        public bool TryGetSession(string sessionKey, out string userId)
        {
            lock (_lock)
            {
                AuthSession session;
                // On a miss the session is loaded from the store and cached even if it has already
                // expired; the expiry check below rejects it.
                if (!_cache.TryGetValue(sessionKey, out session))
                {
                    using (var draritro = _draritro.BeginSession(false, "session load"))
                    {
                        if (draritro.TryLoad(AuthSession.IdFromToken(sessionKey), out session))
                            _cache.Add(sessionKey, session);
                    }
                }

                // session stays null when neither the cache nor the store has the token. A missing
                // session and an expired one both give false with a null userId.
                if (session == null || session.ExpiresAtUtc < DateTime.UtcNow)
                {
                    userId = null;
                    return false;
                }

                userId = session.UserId;
                return true;
            }
        }

        public void Revoke(string sessionKey)
        {
            lock (_lock)
            {
                AuthSession session;
                // Only cached sessions are revoked; a token that exists only in the store is left
                // untouched.
                if (_cache.TryGetValue(sessionKey, out session))
                {
                    using (var draritro = _draritro.BeginSession(false, "session revoke"))
                    {
                        _cache.Remove(sessionKey);
                        draritro.Remove(session.Id);
                    }
                }
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();

                using (var draritro = _draritro.BeginSession(false, "session clear"))
                {
                    // Unlike the expiry sweep, this removes every AuthSession document in the
                    // store, not just the cached ones.
                    foreach (var session in draritro.Enumerate<AuthSession>())
                        draritro.Remove(session.Key);
                }
            }
        }
    }
}
