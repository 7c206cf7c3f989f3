/*
 * Replaces each API key's legacy token with a short prefix and a salted hash, reading the token
 * from the key's extension data.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Draritro;
using Draritro.Migration;

// ReSharper disable StringLiteralTypo

namespace Seq.Server.Data.Inputs.Migrations;

[Migration(505, "Update existing API keys to store hashes")]
class HashApiKeyTokens : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var entity in session.LoadAll<ApiKey>())
        {
            // The default key never included a token.
            if (entity.Id == "apikey-default")
                continue;

            JToken? token = null;
            // Only a non-blank string token is hashed. Keys whose token is missing, not a string
            // or whitespace are not stored.
            if (entity.ExtensionData != null &&
                entity.ExtensionData.TryGetValue("Token", out token) &&
                token is {Type: JTokenType.String} &&
                token.Value<string>() is {} value &&
                !string.IsNullOrWhiteSpace(value))
            {
                // Math.Min keeps short tokens whole. For example, a three-character token yields a
                // three-character prefix instead of an out-of-range Substring call.
                entity.TokenPrefix = value.Substring(0, Math.Min(4, value.Length));
                
                // A fresh salt per key means equal tokens still get different hashes.
                var salt = Features.Users.Local.Passwords.PasswordHash.GenerateSalt();
                entity.SecureToken = new Shared.SaltedHash
                {
                    Salt = salt,
                    Hash = Features.Users.Local.Passwords.PasswordHash.Calculate(value, salt)
                };
                
                session.Store(entity);
            }
        }
    }
}
