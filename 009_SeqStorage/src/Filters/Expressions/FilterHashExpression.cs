/*
 * Holds an event type as a 32-bit value and prints it as $ plus eight uppercase hex digits, so a
 * parsed $1a prints as $0000001A.
 */
namespace Seq.Storage.Filters.Expressions
{
    /// <summary>
    /// An event type, written $A1B2C3D4.
    /// </summary>
    class FilterHashExpression : FilterExpression
    {
        readonly uint _hash;

        public FilterHashExpression(uint hash)
        {
            _hash = hash;
        }

        public uint Hash { get { return _hash; } }

        public override string ToString()
        {
            return "$" + _hash.ToString("X8");
        }
    }
}
