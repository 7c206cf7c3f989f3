using System;

namespace Draritro.Migration
{
    /// <summary>
    /// Gives a migration its place in the order and the name under which it is recorded once applied.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class MigrationAttribute : Attribute
    {
        public MigrationAttribute(int order, string name)
        {
            Order = order;
            Name = name;
        }

        public int Order { get; }
        public string Name { get; }
    }
}
