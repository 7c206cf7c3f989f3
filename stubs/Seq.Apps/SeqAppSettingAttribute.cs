// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): marks a property that the host fills from the app instance's settings.
namespace Seq.Apps;

[AttributeUsage(AttributeTargets.Property)]
public sealed class SeqAppSettingAttribute : Attribute
{
    public string? DisplayName { get; set; }
    public string? HelpText { get; set; }
    public bool IsOptional { get; set; }
    public SettingInputType InputType { get; set; }
}
