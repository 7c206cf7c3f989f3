/*
 * Pairs a persisted AuthSession with an in-memory last-interaction time, so the session can be
 * checked for absolute and idle expiry and for its CSRF token. Active can move that time forward
 * to the clock's current time.
 */
using System;
using System.Text;
using Seq.Data.Users;
using Seq.Engine.Time;
using Seq.Util.Cryptography;

namespace Seq.Server.Features.Users;

class SessionListEntry
{
    readonly IClock _clock;
    readonly AuthSession _session;
    DateTime _lastInteraction;

    public SessionListEntry(AuthSession session, DateTime lastInteraction, IClock clock)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));

        // A persisted Id is required because the Id property returns it with the null-forgiving
        // operator.
        if (session.Id == null)
            throw new ArgumentException("Session must be persistent.");
            
        _lastInteraction = lastInteraction;
        _clock = clock;
    }

    public string Id => _session.Id!;

    public AuthSession? Active(bool extendLifetime)
    {
        if (extendLifetime)
            _lastInteraction = _clock.UtcNow;

        return _session;
    }

    public bool IsExpired(TimeSpan? idleExpiry)
    {
        var utcNow = _clock.UtcNow;
        // With a last interaction at 10:00, a 30-minute idle expiry and the time now 10:30, the
        // check is <=, so the session counts as expired. A null idleExpiry turns the idle check
        // off.
        if ((_session.ExpiresAtUtc <= utcNow) || (idleExpiry != null && _lastInteraction.Add(idleExpiry.Value) <= utcNow))
            return true;

        return false;
    }

    public bool MatchesCsrfToken(string csrfToken)
    {
        if (string.IsNullOrWhiteSpace(csrfToken))
            throw new InvalidOperationException("Unexpected empty CSRF token used in check.");
            
        // Lengths are compared first, then the UTF-8 bytes go through ConstantTimeEquals, so the
        // time taken does not show how many leading characters match.
        return _session.CsrfToken.Length == csrfToken.Length &&
               PasswordHash.ConstantTimeEquals(Encoding.UTF8.GetBytes(_session.CsrfToken),
                                               Encoding.UTF8.GetBytes(csrfToken));
    }
}
