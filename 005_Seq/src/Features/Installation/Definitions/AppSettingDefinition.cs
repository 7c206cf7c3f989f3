namespace Seq.Features.Installation.Definitions;

/// <summary>
/// Defines the <c>app.json</c> deserialization format of a custom-apps setting definition.
/// </summary>
class AppSettingDefinition
{
    /// <summary>
    /// Property names are read in camel case by the reader's contract resolver.
    /// </summary>
    public string? DisplayName { get; set; }
    public string? HelpText { get; set; }
    public bool IsOptional { get; set; }
    public Data.Apps.AppSettingType InputType { get; set; }
    public bool IsInvocationParameter { get; set; }
    public Data.Apps.AppSettingValue[]? AllowedValues { get; set; }
    public string? Syntax { get; set; }
}
