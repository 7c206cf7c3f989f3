/*
 * One allowed value for an app setting, with an optional description. Null is rejected, but an
 * empty string is accepted.
 */
using System;

namespace Seq.Data.Apps;

public class AppSettingValue
{
    [Obsolete("Persistence constructor.")]
    public AppSettingValue()
    {
    }

    public AppSettingValue(string value)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Value { get; set; }
    public string Description { get; set; }
}
