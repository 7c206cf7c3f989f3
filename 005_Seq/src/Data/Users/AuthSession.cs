/*
 * Stored login session for a user, holding its expiry, its token as SaltedCiphertext, an optional
 * CSRF token and whether OIDC revalidation is required.
 */
using System;
using Seq.Data.Shared;

namespace Seq.Data.Users;

public class AuthSession : Document
{
    public AuthSession(string userId, DateTime expiresAtUtc, SaltedCiphertext token, string? csrfToken, bool requiresOidc)
    {
        UserId = userId ?? throw new ArgumentNullException(nameof(userId));
        // Without a CSRF token, the session is created already expired, one year before now.
        ExpiresAtUtc = csrfToken != null ? expiresAtUtc : DateTime.UtcNow.AddYears(-1);
        Token = token ?? throw new ArgumentNullException(nameof(token));
        CsrfToken = csrfToken;
        RequiresOidc = requiresOidc;
    }

    public string UserId { get; }

    public DateTime ExpiresAtUtc { get; }

    public SaltedCiphertext Token { get; }

    public string? CsrfToken { get; }

    public bool RequiresOidc { get; }
}
