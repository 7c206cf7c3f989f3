using Seq.Data.Inputs;
using Seq.Engine.Queries;

namespace Seq.Features.Inputs;

/// <summary>
/// The input that events sent with an API key arrive through.
/// </summary>
class InputApiKey(IDataStore dataStore, ApiKey apiKey, InputApiKey? existing = null)
    : Input(dataStore, apiKey.InputSettings, existing)
{
    public ApiKey ApiKey { get; } = apiKey;
}
