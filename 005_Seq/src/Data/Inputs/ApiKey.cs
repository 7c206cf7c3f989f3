/*
 * Models an API key document: a required title, an optional owner, input settings, and a token
 * kept only as a salted hash plus a short visible prefix. SetSecureToken validates a token and
 * produces the prefix and hash that MatchesToken later checks against. A key with no SecureToken
 * therefore matches no token. IsDefault reports the key whose Id equals DefaultApiKeyId.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Seq.Api.Model.Inputs;
using Seq.Data.Security;
using Seq.Data.Shared;
using Seq.Features.Security;
using Seq.Metastore.Documents;
using Seq.Util.Cryptography;

namespace Seq.Data.Inputs;

public class ApiKey : Document, ISeqPrincipal
{
    public const string DefaultApiKeyId = "apikey-default";

    public HashSet<Permission> AssignedPermissions { get; } = new();

    [Obsolete("Persistence constructor")]
    public ApiKey()
    {
    }
        
    // ReSharper disable once ConvertToPrimaryConstructor
    public ApiKey(string title)
    {
        _title = title;
    }

    public static string GenerateToken() => Nonce.Generate(DefaultCharacterLength);

    /// <summary>
    /// Apply a new token to the key. The token must be it at lease <see cref="MinimumCharacterLength"/> characters
    /// and contain only letters and numbers.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <exception cref="ArgumentException">The token was not accepted.</exception>
    public void SetSecureToken(string token)
    {
        if (token.Length < MinimumCharacterLength)
        {
            throw new ArgumentException($"A token of at least {MinimumCharacterLength} characters is required.");
        }

        if (!token.All(char.IsLetterOrDigit))
        {
            throw new ArgumentException("API key tokens can contain only letters and numbers.");
        }
        
        // Keeps the first 4 characters in clear, so a token beginning `abcd` gets the prefix
        // `abcd`. The length is already at least 16 here, so the slice can't go out of range.
        TokenPrefix = token[..VisiblePrefixLength];
        // A fresh salt on each call means setting the same token twice produces different stored
        // hashes.
        var salt = PasswordHash.GenerateSalt();

        SecureToken = new SaltedHash
        {
            Salt = salt,
            Hash = PasswordHash.Calculate(token, salt),
        };
    }

    public string Title
    {
        get => _title!;
        set => _title = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A title must be provided.") : value;
    }
    
    string? _title;

    InputSettings _inputSettings = new();
    
    public InputSettings InputSettings
    {
        get => _inputSettings;
        // Null is replaced with new settings, so InputSettings never returns null.
        set => _inputSettings = value ?? new InputSettings();
    }

    public string? OwnerId
    {
        get => _ownerId;
        // Null is allowed, but an empty or whitespace id is rejected.
        set => _ownerId = value != null && string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("The owner id must be a valid id, or null.") : value;
    }

    string? _ownerId;

    const int DefaultCharacterLength = 20;
    public const int MinimumCharacterLength = 16;
    public const int VisiblePrefixLength = 4;

    [JsonIgnore]
    public string? OnBehalfOfUserId => OwnerId;

    [JsonIgnore]
    public bool IsDefault => Id == DefaultApiKeyId;
    
    public SaltedHash? SecureToken { get; set; }
    
    public string? TokenPrefix { get; set; }

    public bool MatchesToken(string token)
    {
        if (token == null) throw new ArgumentNullException(nameof(token));
        if (SecureToken == null) return false;
        // The ordinal prefix check runs before hash validation, so a token that doesn't start with
        // the stored prefix fails without being hashed.
        return token.StartsWith(TokenPrefix!, StringComparison.Ordinal) && PasswordHash.Validate(token, SecureToken.Salt, SecureToken.Hash);
    }

    public override string ToString() => Title;

    public static string MaskToken(string token)
    {
        if (token == null) throw new ArgumentNullException(nameof(token));
        // For example, a 20-character token shows its first 4 characters followed by five dots,
        // while a 10-character token shows only the dots.
        return (token.Length >= MinimumCharacterLength ? token[..VisiblePrefixLength] : "") + "·····";
    }
}
