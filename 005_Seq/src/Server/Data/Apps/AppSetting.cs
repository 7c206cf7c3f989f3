/*
 * Describes one setting an app exposes: its name, display text, type, whether it is optional or an
 * invocation parameter, its allowed values and its syntax. Only the main constructor rejects a
 * blank name; the Name setter accepts any value.
 */
namespace Seq.Server.Data.Apps;

public class AppSetting
{
    [Obsolete("Persistence constructor")]
    public AppSetting()
    {
        Name = null!;
    }
    
    public AppSetting(string name, bool isOptional)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A setting name must be provided.");
        Name = name;
        IsOptional = isOptional;
    }

    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public bool IsOptional { get; set; }
    public string? HelpText { get; set; }
    public AppSettingType Type { get; set; }
    public bool IsInvocationParameter { get; set; }
    public AppSettingValue[]? AllowedValues { get; set; }
    public string? Syntax { get; set; }
    public string? MakeDefaultValue()
    {
        // A checkbox defaults to bool.FalseString, which is "False"; every other type defaults to
        // an empty string.
        return Type == AppSettingType.Checkbox ? bool.FalseString : "";
    }
}
