/*
 * Login session document whose id is built from a token generated at construction, with an expiry
 * time and optional provider refresh data.
 */
using System;
using Seq.Server.Util;

namespace Seq.Server.Data.Documents.Users
{
    public class AuthSession : Document
    {
        const int DefaultCharacterLength = 40;

        [Obsolete("Persistence constructor")]
        public AuthSession()
        {
        }

        public AuthSession(string userId, DateTime expiresAtUtc)
        {
            UserId = userId;
            ExpiresAtUtc = expiresAtUtc;
            // Asks Nonce.Generate for 40 characters; the id embeds the token, so a session can be
            // located from its token through IdFromToken.
            Token = Nonce.Generate(DefaultCharacterLength);
            Id = IdFromToken(Token);
        }

        public string UserId { get; set; }

        public DateTime ExpiresAtUtc { get; set; }

        public string Token { get; set; }

        public DateTime? ProviderRefreshAtUtc { get; set; }

        public string ProviderRefreshToken { get; set; }

        public static string IdFromToken(string sessionToken)
        {
            if (sessionToken == null) throw new ArgumentNullException(nameof(sessionToken));
            // Surrounding whitespace is trimmed, so " abc " and "abc" both give "authsession-abc".
            return "authsession-" + sessionToken.Trim();
        }
    }
}
