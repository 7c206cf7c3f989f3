using Newtonsoft.Json;

namespace Seq.Features.Installation.Definitions;

/// <summary>
/// Deserialization target for per-platform parts of an <c>app.json</c> document.
/// </summary>
class AppPlatformDefinition
{
    public string? Executable { get; set; }
    public string? Arguments { get; set; }

    /// <summary>
    /// Ignored when writing if it holds the default value, so a null type name is not written.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string? SeqAppTypeName { get; set; }
}
