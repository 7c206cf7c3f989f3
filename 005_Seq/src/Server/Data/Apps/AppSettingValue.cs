/*
 * Holds one permitted value for an app setting with an optional description; the main constructor
 * rejects null but accepts an empty string.
 */
namespace Seq.Server.Data.Apps;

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

    public string? Description { get; set; }
}
