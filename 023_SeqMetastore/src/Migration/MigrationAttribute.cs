namespace Seq.Metastore.Migration;

/// <summary>
/// Gives a migration its place in the order and the name under which it is recorded once applied.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class MigrationAttribute(int order, string name) : Attribute
{
    public int Order { get; } = order;
    public string Name { get; } = name;
}
