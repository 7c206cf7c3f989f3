/*
 * Holds the values read from an app.json document, which AppDefinitionReader fills and then maps
 * to a hosted app, choosing between the top-level launch values and a per-platform entry.
 */
namespace Seq.Features.Installation.Definitions;

/// <summary>
/// Defines the deserialized form of an <c>app.json</c> document.
/// </summary>
class AppDefinition
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool AllowReprocessing { get; set; }
    public string? Executable { get; set; }
    public string? Arguments { get; set; }
    public Dictionary<string, AppPlatformDefinition>? Platform { get; set; }
    /// <summary>
    /// Starts as an empty list so a document that omits capabilities still yields one; an explicit
    /// JSON null can still set it to null, which the reader replaces with an empty list.
    /// </summary>
    public List<string> Capabilities { get; set; } = new();
    public Dictionary<string, AppSettingDefinition>? Settings { get; set; }
}
