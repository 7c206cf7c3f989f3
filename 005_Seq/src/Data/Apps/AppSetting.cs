/*
 * Describes one setting an app declares: its name, type, optionality, help text and allowed
 * values. Only the non-persistence constructor rejects a blank name.
 */
using System;

namespace Seq.Data.Apps;

public class AppSetting
{
    [Obsolete("Persistence constructor")]
    public AppSetting()
    {
        Name = null;
    }

    public AppSetting(string name, bool isOptional)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A setting name must be provided.");
        Name = name;
        IsOptional = isOptional;
    }

    public string Name { get; set; }
    public string DisplayName { get; set; }
    public bool IsOptional { get; set; }
    public string HelpText { get; set; }
    public AppSettingType Type { get; set; }
    public bool IsInvocationParameter { get; set; }
    public AppSettingValue[] AllowedValues { get; set; }
    public string Syntax { get; set; }

    /// <summary>
    /// Checkbox settings default to the string "False"; every other type defaults to an empty
    /// string.
    /// </summary>
    public string MakeDefaultValue()
    {
        if (Type != AppSettingType.Checkbox)
            return "";

        return "False";
    }
}
