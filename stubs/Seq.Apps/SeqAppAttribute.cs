// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): marks an app's main type.
namespace Seq.Apps;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SeqAppAttribute : Attribute
{
    public SeqAppAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public string? Description { get; set; }
    public bool AllowReprocessing { get; set; }
}
