/*
 * Runtime operators that compiled filters call. Each one takes and returns boxed object values:
 * numbers are boxed decimals, booleans are two shared boxed instances, text is string, arrays are
 * object[], and objects are read-only string-keyed dictionaries. Many operators return
 * Undefined.Value instead of throwing when an argument has the wrong type or no result can be
 * formed, such as a zero divisor, unparsable text or an index out of range. Operators tagged
 * Numeric or NumericComparable cast straight to decimal, so they throw InvalidCastException on any
 * other type. The _Seq_ variants add case-insensitive, Regex-pattern and strict forms of the plain
 * operators.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Numerics;
using System.Collections.Generic;
using System.Globalization;

using Flare.Storage;
using Flare.Events.Semantics;

#pragma warning disable CS1591

namespace Flare.Events.Filters.Compilation
{
    internal static class Operators
    {
        /// <summary>
        /// Shared boxes for true and false, so a boolean result does not need a new box on every
        /// call, and _Seq_In can return them directly.
        /// </summary>
        static readonly object InternedTrueValue = (object)true;
        static readonly object InternedFalseValue = (object)false;

        /// <summary>
        /// Used only with OrdinalIgnoreCase, so the invariant culture's linguistic rules play no
        /// part: comparison is ordinal with case ignored.
        /// </summary>
        static readonly CompareInfo CompareInfo = CultureInfo.InvariantCulture.CompareInfo;

        /// <summary>
        /// Maps a bool to one of the two shared boxes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static object InternBoolean(bool value) 
        {
            return value ? InternedTrueValue : InternedFalseValue;
        }

        /// <summary>
        /// Like the other arithmetic operators, both arguments must be boxed decimals, and decimal
        /// arithmetic throws OverflowException when a result leaves the decimal range.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Add(object left, object right)
        {
            return (decimal)left + (decimal)right;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Subtract(object left, object right)
        {
            return (decimal)left - (decimal)right;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Multiply(object left, object right)
        {
            return (decimal)left * (decimal)right;
        }

        /// <summary>
        /// A zero divisor gives Undefined.Value instead of the DivideByZeroException that decimal
        /// division would throw, so 7 / 0 is Undefined while 7 / 2 is 3.5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Divide(object left, object right)
        {
            if ((decimal)right == 0m)
                return Undefined.Value;
            return (decimal)left / (decimal)right;
        }

        /// <summary>
        /// Uses the same zero guard as Divide, and the remainder takes the sign of the dividend, so
        /// -7 % 3 is -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Modulo(object left, object right)
        {
            if ((decimal)right == 0m)
                return Undefined.Value;
            return (decimal)left % (decimal)right;
        }

        /// <summary>
        /// Computed in double and converted back, so the result has double precision, not decimal
        /// precision; 2 ^ 10 gives 1024.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Power(object left, object right)
        {
            return (decimal) Math.Pow((double) (decimal) left, (double) (decimal) right);
        }

        /// <summary>
        /// places is truncated to an int (2.7 becomes 2) and must lie in 0 to 28, the range
        /// Math.Round accepts for decimal. Midpoints round away from zero, so Round(2.5, 0) is 3
        /// and Round(-2.5, 0) is -3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Round(object value, object places)
        {
            var dplaces = (int) (decimal) places;
            if (dplaces < 0 || dplaces > 28)
                return Undefined.Value;

            return Math.Round((decimal) value, dplaces, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// true.Equals holds only for a boxed bool true, so null, Undefined, numbers and strings
        /// all count as false here instead of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Boolean]
        public static object And(object left, object right)
        {
            return InternBoolean(true.Equals(left) && true.Equals(right));
        }

        /// <summary>
        /// Uses the same true.Equals test as And, so only a boxed true on either side makes the
        /// result true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Boolean]
        [AcceptUndefined]
        [AcceptNull]
        public static object Or(object left, object right)
        {
            return InternBoolean(true.Equals(left) || true.Equals(right));
        }

        /// <summary>
        /// The four ordering comparisons cast both sides to decimal, so they accept only numbers;
        /// any other type throws InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [NumericComparable]
        public static object LessThanOrEqual(object left, object right)
        {
            return InternBoolean((((decimal)left <= (decimal)right)));
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [NumericComparable]
        public static object LessThan(object left, object right)
        {
            return InternBoolean((((decimal)left < (decimal)right)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [NumericComparable]
        public static object GreaterThan(object left, object right)
        {
            return InternBoolean((((decimal)left > (decimal)right)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [NumericComparable]
        public static object GreaterThanOrEqual(object left, object right)
        {
            return InternBoolean((((decimal)left >= (decimal)right)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object Equal(object left, object right)
        {
            return InternBoolean(UnboxedEqualHelper(left, right));
        }

        /// <summary>
        /// Compares through the left value's own Equals, so two boxed decimals match by value (1.0
        /// equals 1), but a decimal never equals the string "1". Null equals only null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool UnboxedEqualHelper(object left, object right)
        {
            if (left == null)
                return right == null;
            return left.Equals(right);
        }

        /// <summary>
        /// Searches an object[] element by element with the same equality as Equal. An empty array
        /// gives false, and a collection that is not an object[], null included, gives Undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_In(object item, object collection)
        {
            if (collection is object[] array)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    if (UnboxedEqualHelper(array[i], item))
                        return InternedTrueValue;
                }
                return InternedFalseValue;
            }

            return Undefined.Value;
        }

        /// <summary>
        /// Two nulls are equal, but a single null or any non-string operand gives Undefined, not
        /// false. Strings compare ordinally with case ignored, so "ABC" and "abc" match.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_EqualIgnoreCase(object left, object right)
        {
            if (left == null && right == null)
                return InternedTrueValue;

            if (left is string sleft && right is string rightStr)
            {
                return InternBoolean(CompareInfo.Compare(sleft, rightStr, CompareOptions.OrdinalIgnoreCase) == 0);
            }
            return Undefined.Value;
        }

        /// <summary>
        /// right must already be a Regex, and IsMatch succeeds on a match anywhere in left unless
        /// the pattern itself is anchored.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_EqualPattern(object left, object right)
        {
            if (left == null && right == null)
                return InternedTrueValue;

            if (left is string sleft && right is Regex pattern)
            {
                return InternBoolean(pattern.IsMatch(sleft));
            }
            return Undefined.Value;
        }

        /// <summary>
        /// Exact negation of Equal, so a null compared with a non-null value gives true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object NotEqual(object left, object right)
        {
            return InternBoolean(!UnboxedEqualHelper(left, right));
        }

        /// <summary>
        /// Undefined from the positive form passes through unchanged. The reference check works
        /// because _Seq_EqualIgnoreCase returns the Undefined.Value instance itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_NotEqualIgnoreCase(object left, object right)
        {
            var pre = _Seq_EqualIgnoreCase(left, right);
            if (pre == (object)Undefined.Value)
                return pre;
            return InternBoolean(!(bool)pre);
        }

        /// <summary>
        /// Same Undefined pass-through as _Seq_NotEqualIgnoreCase, applied to the pattern match.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_NotEqualPattern(object left, object right)
        {
            var pre = _Seq_EqualPattern(left, right);
            if (pre == (object)Undefined.Value)
                return pre;
            return InternBoolean(!(bool)pre);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Negate(object operand)
        {
            return -(decimal)operand;
        }

        /// <summary>
        /// Undefined counts as false, so Not of a missing value is true; any other operand that is
        /// not a bool throws InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Boolean]
        [AcceptUndefined]
        public static object Not(object operand)
        {
            if (operand is Undefined)
                return true;

            return InternBoolean(!(bool)operand);
        }

        /// <summary>
        /// Unlike Not there is no Undefined case, so only a boxed bool is accepted.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Boolean]
        public static object _Seq_StrictNot(object operand)
        {
            return InternBoolean(!(bool)operand);
        }

        /// <summary>
        /// string.Contains compares ordinally and with case, and non-string operands give
        /// Undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object Contains(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return InternBoolean(scorpus.Contains(spattern));
            }
            return Undefined.Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_ContainsIgnoreCase(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return InternBoolean((CompareInfo.IndexOf(scorpus, spattern, CompareOptions.OrdinalIgnoreCase) >= 0));
            }
            return Undefined.Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_ContainsPattern(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is Regex pat)
            {
                return InternBoolean(pat.IsMatch(scorpus));
            }
            return Undefined.Value;
        }

        /// <summary>
        /// Returns the position as a decimal so it can feed the numeric operators; a missing
        /// substring gives -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object IndexOf(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return (decimal) scorpus.IndexOf(spattern, StringComparison.Ordinal);
            }
            return Undefined.Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_IndexOfIgnoreCase(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return (decimal)scorpus.IndexOf(spattern, StringComparison.OrdinalIgnoreCase);
            }
            return Undefined.Value;
        }

        /// <summary>
        /// Returns -1m when nothing matches, the same not-found value as the string forms.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_IndexOfPattern(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is Regex pat)
            {
                var match = pat.Match(scorpus);
                if (!match.Success)
                    return -1m;

                return (decimal)match.Index;
            }
            return Undefined.Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object LastIndexOf(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return (decimal)scorpus.LastIndexOf(spattern, StringComparison.Ordinal);
            }
            return Undefined.Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_LastIndexOfIgnoreCase(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return (decimal)scorpus.LastIndexOf(spattern, StringComparison.OrdinalIgnoreCase);
            }
            return Undefined.Value;
        }

        /// <summary>
        /// Matches finds the non-overlapping matches from left to right, and the start of the last
        /// one is returned, so pattern "a" in "banana" gives 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_LastIndexOfPattern(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is Regex pat)
            {
                var matches = pat.Matches(scorpus);
                if (matches.Count == 0)
                    return -1m;

                return (decimal)matches[matches.Count - 1].Index;
            }
            return Undefined.Value;
        }

        /// <summary>
        /// Counts UTF-16 code units for a string and elements for an array; other types give
        /// Undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object Length(object arg)
        {
            if (arg is string s)
                return (decimal)s.Length;
            else if (arg is object[] a)
                return (decimal)a.Length;

            return Undefined.Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object StartsWith(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return InternBoolean(scorpus.StartsWith(spattern, StringComparison.Ordinal));
            }
            return Undefined.Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_StartsWithIgnoreCase(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return InternBoolean(scorpus.StartsWith(spattern, StringComparison.OrdinalIgnoreCase));
            }
            return Undefined.Value;
        }

        /// <summary>
        /// A regex scans from the left, so if any match starts at 0 the first match does, and
        /// checking only the first match is enough.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_StartsWithPattern(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is Regex pat)
            {
                var match = pat.Match(scorpus);
                return InternBoolean(match.Success && match.Index == 0);
            }
            return Undefined.Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object EndsWith(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return InternBoolean(scorpus.EndsWith(spattern, StringComparison.Ordinal));
            }
            return Undefined.Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_EndsWithIgnoreCase(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is string spattern)
            {
                return InternBoolean(scorpus.EndsWith(spattern, StringComparison.OrdinalIgnoreCase));
            }
            return Undefined.Value;
        }

        /// <summary>
        /// Tests whether the last non-overlapping match ends at the end of the string. For "bc" in
        /// "abcabc" the last match is at 4 with length 2, and 4 + 2 equals 6, so the result is
        /// true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_EndsWithPattern(object corpus, object pattern)
        {
            if (corpus is string scorpus && pattern is Regex pat)
            {
                var matches = pat.Matches(scorpus);
                if (matches.Count == 0)
                    return InternBoolean(false);

                var match = matches[matches.Count - 1];
                return InternBoolean(match.Index + match.Length == scorpus.Length);
            }
            return Undefined.Value;
        }

        /// <summary>
        /// Only Undefined counts as absent, so a null value still gives true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptUndefined]
        [AcceptNull]
        public static object Has(object value)
        {
            return InternBoolean(!(value is Undefined));
        }

        /// <summary>
        /// Turns an event id string into its storage key and returns the key's ordinal part as a
        /// decimal, dropping the timestamp part. A non-string, or an id that yields no key, gives
        /// Undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object Arrived(object eventId)
        {
            if (!(eventId is string s))
                return Undefined.Value;

            var key = EventAsDocument.ToEventKey(s);
            if (!key.HasValue)
                return Undefined.Value;

            StorageEvent.UnpackKey(key.Value, out System.DateTime _, out long ordinal);

            return (decimal) ordinal;
        }

        /// <summary>
        /// Parses with the invariant culture. Text without an offset is taken as UTC, text with one
        /// is converted to UTC, and the result is the tick count (100-nanosecond units) as a
        /// decimal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object DateTime(object sval)
        {
            if (!(sval is string s))
                return Undefined.Value;

            if (!System.DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dateTime))
                return Undefined.Value;

            return (decimal) dateTime.Ticks;
        }

        /// <summary>
        /// TimeSpan text such as "00:00:01" becomes 10,000,000 ticks as a decimal; unparsable text
        /// gives Undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object TimeSpan(object sval)
        {
            if (!(sval is string s))
                return Undefined.Value;

            if (!System.TimeSpan.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var timeSpan))
                return Undefined.Value;

            return (decimal) timeSpan.Ticks;
        }

        /// <summary>
        /// ticks is read as a UTC instant and shifted by offsetHours, and the ticks since midnight
        /// at that offset are returned. At 20:00 UTC with offset 10 the local time is 06:00, or
        /// 216,000,000,000 ticks.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object TimeOfDay(object ticks, object offsetHours)
        {
            var now = new System.DateTimeOffset(new System.DateTime((long)(decimal)ticks, DateTimeKind.Utc));
            now = now.ToOffset(System.TimeSpan.FromHours((double)(decimal)offsetHours));
            return (decimal) now.TimeOfDay.Ticks;
        }

        /// <summary>
        /// Arrays take a whole, in-range decimal index, so index 1.5, or 3 on a three-element
        /// array, gives Undefined. Objects take a string key, and a missing key also gives
        /// Undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object ElementAt(object items, object index)
        {
            if (items is object[] items_array)
            {
                if (!(index is decimal dindex))
                    return Undefined.Value;

                if (dindex != Math.Floor((decimal)dindex))
                    return Undefined.Value;

                var idx = (int)dindex;
                if (idx < 0 || idx >= items_array.Length)
                    return Undefined.Value;

                return items_array[idx];
            }
            else if (items is IReadOnlyDictionary<string, object> items_object)
            {
                if (!(index is string sindex))
                    return Undefined.Value;

                if (!items_object.TryGetValue(sindex, out var item))
                    return Undefined.Value;

                return item;
            }

            return Undefined.Value;
        }

        /// <summary>
        /// Works over an array's elements or an object's property values. An element counts only
        /// when the predicate returns boxed true, and an empty collection gives false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_Any(object items, object predicate)
        {
            IEnumerable<object> array = (items as object[]) ?? (items as IReadOnlyDictionary<string, object>)?.Values;
            if (array == null)
                return Undefined.Value;

            var pred = predicate as Func<object, object>;
            if (pred == null)
                return Undefined.Value;

            return InternBoolean(array.Any(e => true.Equals(pred(e))));
        }

        /// <summary>
        /// Takes the same inputs as _Seq_Any. An empty collection gives true, and any predicate
        /// result that is not true, Undefined included, makes the whole result false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object _Seq_All(object items, object predicate)
        {
            IEnumerable<object> array = (items as object[]) ?? (items as IReadOnlyDictionary<string, object>)?.Values;
            if (array == null)
                return Undefined.Value;

            var pred = predicate as Func<object, object>;
            if (pred == null)
                return Undefined.Value;

            return InternBoolean(array.All(e => true.Equals(pred(e))));
        }

        /// <summary>
        /// An object reports the value of the first tag key present, checked in the order _typeTag,
        /// $typeTag, $type. The checks short-circuit, so a _typeTag with a non-string value gives
        /// "object" without looking at the later keys. Values of types not listed, such as a Regex,
        /// give Undefined.
        /// </summary>
        [AcceptNull]
        [AcceptUndefined]
        public static object TypeOf(object value)
        {
            if (value is IReadOnlyDictionary<string, object> context)
            {
                if (context.TryGetValue("_typeTag", out var range) ||
                    context.TryGetValue("$typeTag", out range) ||
                    context.TryGetValue("$type", out range))
                {
                    if (range is string typeName)
                        return typeName;
                }

                return "object";
            }

            if (value is object[])
                return "array";

            if (value is string)
                return "string";

            if (value is decimal || value is BigInteger)
                return "number";

            if (value is bool)
                return "boolean";

            if (value is Undefined)
                return "undefined";

            if (value == null)
                return "null";

            return Undefined.Value;
        }

        /// <summary>
        /// A decimal is taken as ticks and truncated to long, so 15,000,000 gives 1500. A string is
        /// parsed as TimeSpan text, so "00:00:01.5" also gives 1500.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object TotalMilliseconds(object sspan)
        {
            if (sspan is decimal dspan)
                return (decimal)(System.TimeSpan.FromTicks((long)dspan).TotalMilliseconds);
            else if (sspan is string s)
            { 
                if (!System.TimeSpan.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var timeSpan))
                    return Undefined.Value;

                return (decimal)timeSpan.TotalMilliseconds;
            }

            return Undefined.Value;
        }

        /// <summary>
        /// Treats null and Undefined alike, whereas Has tells them apart.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptUndefined]
        [AcceptNull]
        public static object _Seq_IsNull(object value)
        {
            return InternBoolean(value is Undefined || value == null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptUndefined]
        [AcceptNull]
        public static object _Seq_IsNotNull(object value)
        {
            return InternBoolean(!(value is Undefined || value == null));
        }

        /// <summary>
        /// The tick range is checked on the decimal before the long conversion, so out-of-range
        /// numbers give Undefined instead of an exception from the conversion or the DateTime
        /// constructor. Fractional ticks are truncated.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object ToIsoString(object date)
        {
            var ticks = (decimal)date;
            if (ticks < System.DateTime.MinValue.Ticks || ticks > System.DateTime.MaxValue.Ticks)
                return Undefined.Value;

            var datetime = new System.DateTime((long)ticks, DateTimeKind.Utc);

            // This is ISO 8601 round trip format, see http://msdn.microsoft.com/en-us/library/az4se3k1(v=vs.110).aspx
            return datetime.ToString("o");
        }

        /// <summary>
        /// Does the same pre-check as ToIsoString, against the TimeSpan tick range.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object ToTimeString(object timespan)
        {
            var ticks = (decimal)timespan;
            if (ticks < System.TimeSpan.MinValue.Ticks || ticks > System.TimeSpan.MaxValue.Ticks)
                return Undefined.Value;

            var span = System.TimeSpan.FromTicks((long)ticks);

            // This is the format specifier for `constant` format, which is like: [-]dd.hh:mm:ss.ffffffff
            // See: http://msdn.microsoft.com/en-us/library/ee372286.aspx
            return span.ToString("c");
        }

        /// <summary>
        /// Values from 0 to ulong.MaxValue use ulong formatting padded to at least eight digits, so
        /// 255 gives "0x000000ff". Values outside that range go through BigInteger without padding.
        /// Fractions are dropped in both paths, so 2.9 gives "0x00000002".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object ToHexString(object n)
        {
            var dn = (decimal)n;
            if (dn > ulong.MaxValue || dn < 0)
            {
                var bign = new BigInteger(dn);
                return "0x" + bign.ToString("x");
            }
            else
            {
                return "0x" + ((ulong)dn).ToString("x8");
            }
        }

        /// <summary>
        /// v1 is replaced when it is null or Undefined, and v2 is returned as it is, even when it
        /// is also null or Undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptUndefined]
        [AcceptNull]
        public static object Coalesce(object v1, object v2)
        {
            if (v1 == null || v1 is Undefined)
                return v2;

            return v1;
        }

        /// <summary>
        /// A decimal passes through unchanged. A string is parsed with NumberStyles.Any in the
        /// invariant culture, which also allows thousands separators, so "1,000" gives 1000. Other
        /// types, such as bool, give Undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object ToNumber(object sval)
        {
            if (!(sval is string s))
            {
                if (sval is decimal)
                    return sval;

                return Undefined.Value;
            }

            if (!decimal.TryParse(s, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
                return Undefined.Value;

            return result;
        }

        /// <summary>
        /// start must be a whole number inside the string, so any start on an empty string gives
        /// Undefined. A null length means the rest of the string, and a length that runs past the
        /// end is clamped, so ("hello", 1, 10) gives "ello".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object Substring(object sval, object startIndex, object length)
        {
            if (!(sval is string s && startIndex is decimal && (length == null || length is decimal)))
                return Undefined.Value;

            var start = (decimal)startIndex;
            // start is range-checked before the int round-trip test, so that cast only sees values
            // below the string length.
            if (start < 0 || start >= s.Length || (decimal)(int)start != start)
                return Undefined.Value;

            if (length == null)
                return s.Substring((int) start);

            var len = (decimal)length;
            if ((decimal)(int) len != len || len < 0)
                return Undefined.Value;

            if (len + start > s.Length)
                return s.Substring((int)start);

            return s.Substring((int)start, (int)len);
        }

        /// <summary>
        /// Joins only two strings; a number or null operand gives Undefined and is not converted.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object Concat(object left, object right)
        {
            if (!(left is string sleft && right is string sright))
                return Undefined.Value;

            return sleft + sright;
        }

        /// <summary>
        /// Returns the EventTypeHash of the name as a decimal so it can be compared with numeric
        /// values.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object ToEventType(object sval)
        {
            if (!(sval is string s))
                return Undefined.Value;

            return (decimal) EventTypeHash.CalculateFrom(s);
        }

        /// <summary>
        /// Returns OperatorExecutionContext.Now as it is, with no conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object Now()
        {
            return OperatorExecutionContext.Now;
        }
    }
}
