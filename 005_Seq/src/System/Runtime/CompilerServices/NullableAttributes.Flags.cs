namespace System.Runtime.CompilerServices
{
    internal sealed partial class NullableAttribute
    {
        /// <summary>
        /// The nullability of each type position: 0 oblivious, 1 not annotated, 2 annotated.
        /// </summary>
        public readonly byte[] NullableFlags;
    }

    internal sealed partial class NullableContextAttribute
    {
        public readonly byte Flag;
    }
}
