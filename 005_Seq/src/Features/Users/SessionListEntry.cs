/*
 * Wraps one stored AuthSession with the time of its last use, so the session list can apply both
 * absolute and idle expiry and compare CSRF tokens.
 */
using System.Text;
using Seq.Data.Users;
using Seq.Engine.Time;
using Seq.Util.Cryptography;

namespace Seq.Features.Users;

sealed class SessionListEntry
{
    readonly IClock _clock;
    readonly AuthSession _session;
    DateTime _lastInteraction;
    
    public SessionListEntry(AuthSession session, DateTime lastInteraction, IClock clock)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        if (session.Id == null)
            throw new ArgumentException("Session must be persistent.");
        _lastInteraction = lastInteraction;
        _clock = clock;
    }

    public string Id => _session.Id;

    public AuthSession Active(bool extendLifetime)
    {
        if (extendLifetime)
            _lastInteraction = _clock.UtcNow;

        return _session;
    }

    /// <summary>
    /// Expired once now reaches ExpiresAtUtc, or, when an idle timeout is given, once now reaches
    /// last interaction plus that timeout. For example, a last use at 10:00 with a 30-minute idle
    /// timeout expires at exactly 10:30.
    /// </summary>
    public bool IsExpired(TimeSpan? idleExpiry)
    {
        var now = _clock.UtcNow;
        
        if (_session.ExpiresAtUtc <= now)
            return true;

        if (idleExpiry is { } idle && _lastInteraction.Add(idle) <= now)
            return true;

        return false;
    }

    public bool MatchesCsrfToken(string csrfToken)
    {
        if (string.IsNullOrWhiteSpace(csrfToken))
            throw new InvalidOperationException("Unexpected empty CSRF token used in check.");

        // A length mismatch returns false before the constant-time comparison of the UTF-8 bytes
        // is done.
        return
            _session.CsrfToken.Length == csrfToken.Length &&
            PasswordHash.ConstantTimeEquals(Encoding.UTF8.GetBytes(_session.CsrfToken), Encoding.UTF8.GetBytes(csrfToken));
    }
}
