/*
 * Identifies a group by an ordered array of key values, for use as a dictionary key. Two keys are
 * equal when their arrays have the same length and match element by element, with null matching
 * only null. The hash starts from the length and adds each element's hash.
 */
using System;

namespace Seq.Storage.Queries.Executor
{
    class GroupKey : IEquatable<GroupKey>
    {
        readonly object[] _groupKeyValues;

        public GroupKey(object[] groupKeyValues)
        {
            _groupKeyValues = groupKeyValues;
        }

        /// <summary>
        /// Shared key with no values; it hashes to 0 and equals any other key of length zero.
        /// </summary>
        public static readonly GroupKey Empty = new GroupKey(new object[0]);

        public object[] AsValues()
        {
            // Returns the stored array itself, not a copy, so changing its elements changes this
            // key's equality and hash.
            return _groupKeyValues;
        }

        public bool Equals(GroupKey other)
        {
            if (other == null)
                return false;

            if (other._groupKeyValues.Length != _groupKeyValues.Length)
                return false;

// ReSharper disable LoopCanBePartlyConvertedToQuery
            for (var i = 0; i < _groupKeyValues.Length; ++i)
            {
                var value = _groupKeyValues[i];
                var otherValue = other._groupKeyValues[i];
                if (value == null && otherValue == null)
                    continue;
                if (value == null || !value.Equals(otherValue))
                    return false;
            }
            return true;
// ReSharper restore LoopCanBePartlyConvertedToQuery
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GroupKey);
        }

        // Relies on arithmetic overflow wrapping around

        public override int GetHashCode()
        {
            // Example: the values [null, 5] give 2, plus 2 for the null (the array length), plus
            // 5's hash 5, so 9.
            var result = _groupKeyValues.Length;
            for (var i = 0; i < _groupKeyValues.Length; ++i)
            {
                if (_groupKeyValues[i] == null)
                    result += _groupKeyValues.Length;
                else
                    result += _groupKeyValues[i].GetHashCode();
            }
            return result;
        }
    }
}
