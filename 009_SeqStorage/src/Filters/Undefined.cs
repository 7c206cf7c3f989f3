/*
 * A single shared marker value whose Equals returns false for any argument and whose hash code is
 * always zero.
 */
namespace Seq.Storage.Filters
{
    sealed class Undefined
    {
        public static readonly Undefined Value = new Undefined();

        Undefined()
        {
        }

        public override int GetHashCode()
        {
            return 0;
        }

        public override bool Equals(object obj)
        {
            return false;
        }
    }
}
