namespace Flare.Events.Filters
{
    /// <summary>
    /// A singleton marker for a value that is not defined; it is never equal to anything.
    /// </summary>
    internal sealed class Undefined
    {
        public static readonly Undefined Value = new Undefined();

        /// <summary>
        /// The private constructor keeps `Value` as the only instance.
        /// </summary>
        Undefined()
        {
        }

        public override int GetHashCode()
            => 0;

        /// <summary>
        /// This returns false even against itself, so lookups and comparisons never find or match
        /// it.
        /// </summary>
        public override bool Equals(object obj)
            => false;
    }
}
