namespace Flare.Expressions.Runtime
{
    /// <summary>
    /// A singleton marker for a value that is not defined; it is never equal to anything.
    /// </summary>
    public sealed class Undefined
    {
        public static readonly Undefined Value = new();

        Undefined()
        {
        }

        public override int GetHashCode() => 0;

        public override bool Equals(object? obj) => false;

        public override string ToString() => "undefined()";
    }
}
