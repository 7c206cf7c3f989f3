/*
 * Session document that binds a user id to an expiry time. The constructor makes a token with
 * Nonce.Generate and derives the document id from that token, so a session can be looked up from
 * the token alone.
 */
using System;
using Newtonsoft.Json;
using Seq.Server.Util;

namespace Seq.Server.Data.Users;

public class AuthSession : Document
{
    const int DefaultCharacterLength = 40, MinCharacterLength = 16;
    
    [Obsolete("Persistence constructor"), JsonConstructor]
    public AuthSession()
    {
    }

    public AuthSession(string userId, DateTime expiresAtUtc)
    {
        UserId = userId ?? throw new ArgumentNullException(nameof(userId));
        ExpiresAtUtc = expiresAtUtc;
        Token = Nonce.Generate(DefaultCharacterLength);
        Id = IdFromToken(Token);
    }
    
    public string? UserId { get; set; }

    public DateTime ExpiresAtUtc { get; set; }

    public string? Token { get; set; }

    /// <summary>
    /// The token is trimmed before the length check. Fewer than 16 remaining characters throws
    /// ArgumentException; otherwise the id is "authsession-" followed by the trimmed token, so
    /// surrounding whitespace maps to the same id.
    /// </summary>
    public static string IdFromToken(string sessionToken)
    {
        if (sessionToken == null) throw new ArgumentNullException(nameof(sessionToken));
        var clean = sessionToken.Trim();
        if (clean.Length < MinCharacterLength) throw new ArgumentException("The session key is invalid.", nameof(sessionToken));
        
        return "authsession-" + clean;
    }
}
