using System.Diagnostics.CodeAnalysis;
using Seq.Data.Inputs;
using Seq.Engine.Queries;
using Seq.Metastore;

namespace Seq.Features.Inputs;

/// <summary>
/// The inputs of the API keys seen so far, found by the token presented with a request so that
/// the token's hash is checked once per key rather than on every request. Updating or removing a
/// key replaces or drops its input; a replaced input keeps its counters.
/// </summary>
class InputApiKeyCache(IDataStore dataStore)
{
    readonly IDataStore _dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
    readonly Lock _sync = new();
    readonly Dictionary<string, InputApiKey> _byToken = new(StringComparer.Ordinal);
    InputApiKey? _default;

    public InputApiKey GetDefault(Lazy<DocumentSession> session)
    {
        using var _ = _sync.EnterScope();
        return _default ??= new InputApiKey(_dataStore,
            session.Value.Load<ApiKey>(ApiKey.DefaultApiKeyId) ?? throw new InvalidOperationException("The default API key is missing."));
    }

    public Task<InputApiKey?> TryGetAsync(Lazy<DocumentSession> session, string token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);

        using (_sync.EnterScope())
        {
            if (_byToken.TryGetValue(token, out var cached))
                return Task.FromResult<InputApiKey?>(cached);
        }

        foreach (var apiKey in session.Value.LoadAll<ApiKey>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (apiKey.IsDefault || !apiKey.MatchesToken(token))
                continue;

            using (_sync.EnterScope())
            {
                // Another request may have added the key meanwhile; its input is kept.
                if (!_byToken.TryGetValue(token, out var input))
                    _byToken.Add(token, input = new InputApiKey(_dataStore, apiKey));
                return Task.FromResult<InputApiKey?>(input);
            }
        }

        return Task.FromResult<InputApiKey?>(null);
    }

    public bool TryFind(ApiKey apiKey, [NotNullWhen(true)] out InputApiKey? inputApiKey)
    {
        using var _ = _sync.EnterScope();
        inputApiKey = _byToken.Values.FirstOrDefault(input => input.ApiKey.Id == apiKey.Id);
        return inputApiKey != null;
    }

    public void Update(ApiKey apiKey)
    {
        using var _ = _sync.EnterScope();
        if (apiKey.IsDefault && _default != null)
            _default = new InputApiKey(_dataStore, apiKey, _default);

        foreach (var (token, input) in _byToken.Where(entry => entry.Value.ApiKey.Id == apiKey.Id).ToArray())
        {
            // A changed token no longer matches the one the input was found by.
            if (apiKey.MatchesToken(token))
                _byToken[token] = new InputApiKey(_dataStore, apiKey, input);
            else
                _byToken.Remove(token);
        }
    }

    public void Remove(ApiKey apiKey)
    {
        using var _ = _sync.EnterScope();
        foreach (var token in _byToken.Where(entry => entry.Value.ApiKey.Id == apiKey.Id).Select(entry => entry.Key).ToArray())
            _byToken.Remove(token);
    }
}
