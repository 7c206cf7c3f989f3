namespace Seq.Metastore.Migration;

/// <summary>
/// Gives a migration its place in the order and the name under which it is recorded once applied.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class MigrationAttribute(int serial, string name) : Attribute
{
    public int Order { get; } = serial;
    public string Name { get; } = name;
}
