/*
 * Runtime implementations of the expression language's operators and built-in functions, each
 * taking and returning object: numbers travel as boxed decimal, booleans as the two interned boxes
 * from InternBoolean, and a type mismatch or impossible input usually produces Undefined.Value
 * instead of an exception. Attributes such as FunctionDoc, Numeric, AcceptNull, AcceptUndefined,
 * Deferred and Special attach operator symbols, documentation and argument rules to each method.
 * The _Seq_ methods with IgnoreCase or Pattern suffixes give the case-insensitive and Regex forms
 * of equality, membership and string search, several of them calling one another. And, Or and
 * _Seq_IfThenElse only throw, and their exception messages name compiler intrinsics. Shared state
 * is limited to read-only tables (interned booleans, JSON settings, date-part accessors) and a
 * concurrent time-zone cache filled by OffsetIn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Flare.Documentation;
using Flare.Expressions.Runtime;
using Flare.MemoryEncoding;
using Flare.Semantics;
using Flare.Storage;
using Newtonsoft.Json;
using TimeZoneConverter;

namespace Flare.Expressions.Compilation
{
    internal static class Operators
    {
        /// <summary>
        /// Single boxed instances of true and false. InternBoolean hands out only these two
        /// objects, so code such as _Seq_InIgnoreCase can test a result by reference with ==
        /// instead of unboxing it.
        /// </summary>
        public static readonly object InternedTrueValue = true;
        public static readonly object InternedFalseValue = false;
        /// <summary>
        /// Invariant CompareInfo, used here only with CompareOptions.OrdinalIgnoreCase, so matching
        /// compares characters ordinally after case folding and does not depend on the current
        /// thread culture.
        /// </summary>
        private static readonly CompareInfo CompareInfo = CultureInfo.InvariantCulture.CompareInfo;

        /// <summary>
        /// Maps a bool to one of the two shared boxes, which avoids allocating a new box per result
        /// and keeps reference comparison against InternedTrueValue valid.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static object InternBoolean(bool value)
        {
            return value ? InternedTrueValue : InternedFalseValue;
        }

        /// <summary>
        /// Unboxes both operands as decimal; an unboxing cast needs exactly a boxed decimal, so a
        /// boxed int or double would throw InvalidCastException, and a sum beyond decimal range
        /// throws OverflowException from decimal arithmetic.
        /// </summary>
        [FunctionDoc("Add two numbers.", Operator = "+")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Add(object left, object right)
        {
            return ((decimal) left + (decimal) right);
        }

        /// <summary>
        /// Same decimal unboxing rule as Add; 0.3 - 0.1 is exactly 0.2 because decimal keeps
        /// base-ten digits, unlike double.
        /// </summary>
        [FunctionDoc("Subtract one number from another.", Operator = "-")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Subtract(object left, object right)
        {
            return ((decimal) left - (decimal) right);
        }

        /// <summary>
        /// Decimal multiplication keeps up to 28 or 29 significant digits; 1.5 * 1.5 gives exactly
        /// 2.25.
        /// </summary>
        [FunctionDoc("Multiply two numbers.", Operator = "*")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Multiply(object left, object right)
        {
            return ((decimal) left * (decimal) right);
        }

        /// <summary>
        /// The zero check comes before the division because decimal division by zero throws
        /// DivideByZeroException; here that case becomes Undefined.Value. Example: 7 / 2 gives 3.5,
        /// 7 / 0 gives undefined.
        /// </summary>
        [FunctionDoc("Divide one number by another. If the right-hand operand is zero, the result is undefined.", Operator = "/")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Divide(object left, object right)
        {
            if ((decimal) right == 0)
                return Undefined.Value;
            return ((decimal) left / (decimal) right);
        }

        /// <summary>
        /// Same zero guard as Divide. The remainder takes the sign of the left operand: -7 % 3
        /// gives -1, 7 % -3 gives 1, and 5.5 % 2 gives 1.5.
        /// </summary>
        [FunctionDoc("Compute the remainder after dividing the left-hand operand by the right. If the right-hand operand is zero, the result is undefined.", Operator = "%")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Modulo(object left, object right)
        {
            if ((decimal) right == 0)
                return Undefined.Value;
            return ((decimal) left % (decimal) right);
        }

        /// <summary>
        /// Computed in double and converted back, so results keep only about 15 to 17 significant
        /// digits; 2 ^ 10 gives 1024. A NaN, infinite or out-of-range double, as from -8 ^ 0.5,
        /// makes the conversion to decimal throw OverflowException.
        /// </summary>
        [FunctionDoc("Raise a number to the specified power.", Operator = "^")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Power(object left, object right)
        {
            return (decimal) Math.Pow((double) (decimal) left, (double) (decimal) right);
        }

        /// <summary>
        /// places is truncated toward zero by the int cast (1.9 becomes 1) and must lie in 0..28,
        /// the range Math.Round accepts for decimal; anything else is undefined. AwayFromZero sends
        /// 2.5 to 3 and -2.5 to -3 rather than to the even neighbour.
        /// </summary>
        [FunctionDoc("Round `value` to specified number of decimal places. Midpoint values (0.5) are rounded up.", Example = "// Evaluates to 123.5\nRound(123.456, 1)")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Round(object value, object places)
        {
            var p = (int) (decimal) places;
            if (p < 0 || p > 28)
                return Undefined.Value;
            return Math.Round((decimal) value, p, MidpointRounding.AwayFromZero);
        }

        [FunctionDoc("The logical AND operator. The result of `a and b` is `true` if and only if both `a` and `b` are `true`; the result is otherwise `false`. Type coercion is not performed.", Operator = "and")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Boolean]
        public static object And(object left, object right)
        {
            // This operation short-circuits, so it is compiled as a special case instead of
            // normal operator metadata.
            throw new NotSupportedException("Expected compiler intrinsic `and`.");
        }

        /// <summary>
        /// Like And, Or throws if invoked directly; unlike And it carries AcceptUndefined,
        /// AcceptNull and Special on both parameters, so its metadata admits null and undefined
        /// operands.
        /// </summary>
        [FunctionDoc("The logical OR operator. The result of `a or b` is `true` if either `a` or `b` is true; otherwise the result is `false`. Type coercion is not performed.", Operator = "or")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Boolean]
        [AcceptUndefined]
        [AcceptNull]
        public static object Or([Special] object left, [Special] object right)
        {
            throw new NotSupportedException("Expected compiler intrinsic `or`.");
        }

        /// <summary>
        /// Only condition is a plain parameter; consequent and alternative carry Deferred, and
        /// AcceptUndefined and AcceptNull admit null or undefined values for the `if` form.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptUndefined]
        [AcceptNull]
        public static object _Seq_IfThenElse(object condition, [Deferred] object consequent, [Deferred] object alternative)
        {
            // This operation short-circuits, so it is compiled as a special case instead of
            // normal operator metadata.
            throw new NotSupportedException("Expected compiler intrinsic `if`.");
        }

        /// <summary>
        /// The four ordering comparisons unbox both sides as decimal, which compares by value
        /// regardless of trailing zeros, so 1.0 &lt;= 1 is true; the bool goes back through
        /// InternBoolean.
        /// </summary>
        [FunctionDoc("Compare two numbers and return `true` if the left-hand operand is less than or equal to the right-hand operand.", Operator = "<=")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [NumericComparable]
        public static object LessThanOrEqual(object left, object right)
        {
            return InternBoolean((decimal) left <= (decimal) right);
        }

        [FunctionDoc("Compare two numbers and return `true` if the left-hand operand is less than the right-hand operand.", Operator = "<")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [NumericComparable]
        public static object LessThan(object left, object right)
        {
            return InternBoolean((decimal) left < (decimal) right);
        }

        /// <summary>
        /// Example: 2.5 &gt; 2 yields InternedTrueValue; operands boxed as any type other than
        /// decimal fail the unbox.
        /// </summary>
        [FunctionDoc("Compare two numbers and return `true` if the left-hand operand is greater than the right-hand operand.", Operator = ">")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [NumericComparable]
        public static object GreaterThan(object left, object right)
        {
            return InternBoolean((decimal) left > (decimal) right);
        }

        [FunctionDoc("Compare two numbers and return `true` if the left-hand operand is greater than or equal to the right-hand operand.", Operator = ">=")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [NumericComparable]
        public static object GreaterThanOrEqual(object left, object right)
        {
            return InternBoolean((decimal) left >= (decimal) right);
        }

        /// <summary>
        /// Delegates to the RuntimeEquals extension with left as the receiver; AcceptNull admits
        /// null operands, and the result is always one of the two interned booleans.
        /// </summary>
        [FunctionDoc("Compare two values, returning `true` if the values are equal, and `false` otherwise. Structural comparison is supported, so the values may be of any type including objects and arrays.", Operator = "=", SupportsCIModifier = true)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object Equal(object left, object right)
        {
            return InternBoolean(left.RuntimeEquals(right));
        }

        /// <summary>
        /// Uses object.Equals instead of RuntimeEquals: boxed decimals compare by value (1.0 equals
        /// 1), strings ordinally and case-sensitively, and arrays or dictionaries only by
        /// reference. A null left equals only a null right.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_EqualScalar(object left, object right)
        {
            return InternBoolean(left != null ? left.Equals(right) : right == null);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_In(object item, object collection)
        {
            var array = collection as object[];
            if (array != null)
            {
                for (var i = 0; i < array.Length; ++i)
                {
                    if (array[i].RuntimeEquals(item))
                        return InternedTrueValue;
                }
                return InternedFalseValue;
            }
            return Undefined.Value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_InIgnoreCase(object item, object collection)
        {
            var array = collection as object[];
            if (array != null)
            {
                for (var i = 0; i < array.Length; ++i)
                {
                    if (_Seq_EqualIgnoreCase(array[i], item) == InternedTrueValue)
                        return InternedTrueValue;
                }
                return InternedFalseValue;
            }
            return Undefined.Value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_EqualIgnoreCase(object left, object right)
        {
            // _Seq_EqualIgnoreCase() is a discrete runtime function to compare (native) string semantics only.
            if (left == null && right == null)
                return InternedTrueValue;

            var x = left as string;
            if (x == null)
                return InternedFalseValue;

            var y = right as string;
            if (y == null)
                return InternedFalseValue;

            return InternBoolean(CompareInfo.Compare(x, y, CompareOptions.OrdinalIgnoreCase) == 0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_EqualPattern(object left, object right)
        {
            // _Seq_EqualPattern() is a discrete runtime function to compare (native) string semantics only.
            var pattern = right as Regex;
            if (pattern == null)
                return Undefined.Value;

            var corpus = left as string;
            if (corpus == null)
                return InternedFalseValue;

            return InternBoolean(pattern.IsMatch(corpus));
        }

        [FunctionDoc("Compare two values, returning `true` if the values are unequal, and `false` otherwise. Structural comparison is supported, so the values may be of any type including objects and arrays. If the right-hand operand is a `/regular expression/`, the result is `true` if the left-hand operand is a string that is an exact match for the regular expression.", SupportsCIModifier = true, Operator = "<>")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object NotEqual(object left, object right)
        {
            return InternBoolean(!left.RuntimeEquals(right));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_NotEqualScalar(object left, object right)
        {
            return InternBoolean(left != null ? !left.Equals(right) : right != null);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_NotEqualIgnoreCase(object left, object right)
        {
            // _Seq_NotEqualIgnoreCase() is a discrete runtime function to compare (native) string semantics only.
            return InternBoolean(!(bool) _Seq_EqualIgnoreCase(left, right));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object _Seq_NotEqualPattern(object left, object right)
        {
            // _Seq_NotEqualPattern() is a discrete runtime function to compare (native) string semantics only.
            var result = _Seq_EqualPattern(left, right);
            if (result == Undefined.Value)
                return result;
            return InternBoolean(!(bool) result);
        }

        /// <summary>
        /// Unboxes as decimal and flips the sign; decimal's range is symmetric, so negation cannot
        /// overflow.
        /// </summary>
        [FunctionDoc("Negate a number.", Operator = "-")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object Negate(object operand)
        {
            return -(decimal) operand;
        }

        /// <summary>
        /// Apart from Undefined, the operand must be a boxed bool for the unbox to succeed; false
        /// gives true and true gives false.
        /// </summary>
        [FunctionDoc("Logical NOT. Evaluates to `true` only if the operand is `false`, or if the operand is undefined. Type coercion is not performed.", Operator = "not")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Boolean]
        [AcceptUndefined]
        public static object Not(object operand)
        {
            // A strict not returns `true` only if the operand is truly `false`. As a special case,
            // in `not` expressions an undefined operand is permitted (unlike `and`/`or` operands),
            // since the effect is to return `true` (as opposed to merely `undefined` in `and`/`or`
            // expressions).
            if (operand is Undefined)
                return true;
            return InternBoolean(!(bool) operand);
        }

        /// <summary>
        /// Same as Not without the undefined branch or the AcceptUndefined attribute, so an
        /// undefined operand is not mapped to true here; the operand must be a boxed bool.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Boolean]
        public static object _Seq_StrictNot(object operand)
        {
            return InternBoolean(!(bool) operand);
        }

        /// <summary>
        /// Handles only the string-in-string form with an ordinal, case-sensitive search; Regex and
        /// case-insensitive matching live in _Seq_ContainsPattern and _Seq_ContainsIgnoreCase. An
        /// empty substring is found in any string, so Contains('abc', '') is true.
        /// </summary>
        [FunctionDoc("Evaluates to `true` if `text` contains `substring`. Accepts a `/regular expression/` in place of `substring`.", Returns = "bool", SupportsCIModifier = true)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Contains(object text, object substring)
        {
            var corpus = text as string;
            if (corpus != null)
            {
                var pattern = substring as string;
                if (pattern != null)
                    return InternBoolean(corpus.Contains(pattern));
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Found when CompareInfo.IndexOf returns any non-negative position: 'Hello' contains 'ELL'
        /// at 1, so true. An empty pattern returns 0 and therefore true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_ContainsIgnoreCase(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as string;
                if (b != null)
                    return InternBoolean(CompareInfo.IndexOf(a, b, CompareOptions.OrdinalIgnoreCase) >= 0);
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// The string operand comes first and the Regex second; a plain string in the pattern
        /// position is not converted to a Regex and yields undefined.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_ContainsPattern(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as Regex;
                if (b != null)
                    return InternBoolean(b.IsMatch(a));
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Ordinal search; the int position is returned as a boxed decimal so it works with the
        /// numeric operators. IndexOf('hello', 'l') gives 2, a missing substring gives -1, and an
        /// empty substring gives 0.
        /// </summary>
        [FunctionDoc("Return the zero-based index of the first occurrence of `substring` in `text`. Accepts a `/regular expression/` in place of `substring`. If `substring` is not present in `text`, the result is -1.", Returns = "number", SupportsCIModifier = true)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object IndexOf(object text, object substring)
        {
            var corpus = text as string;
            if (corpus != null)
            {
                var pattern = substring as string;
                if (pattern != null)
                    return (decimal) corpus.IndexOf(pattern, StringComparison.Ordinal);
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Plain forwarder with no extra checks, so both names give identical results.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object IndexOfIgnoreCase(object corpus, object pattern)
        {
            return _Seq_IndexOfIgnoreCase(corpus, pattern);
        }

        /// <summary>
        /// Example: 'Hello' with 'LL' gives 2 under OrdinalIgnoreCase; a non-string on either side
        /// gives undefined.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_IndexOfIgnoreCase(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as string;
                if (b != null)
                    return (decimal) a.IndexOf(b, StringComparison.OrdinalIgnoreCase);
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Regex.Match returns the leftmost match, so its Index is the first occurrence; no match
        /// gives -1 as a decimal, matching IndexOf. Example: /o+/ against 'foo' gives 1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_IndexOfPattern(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as Regex;
                if (b != null)
                {
                    var match = b.Match(a);
                    if (match.Success == false)
                        return ((decimal) (-1));
                    return (decimal) match.Index;
                }
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Example: LastIndexOf('abcabc', 'bc') gives 4, and LastIndexOf('abc', '') gives 3 through
        /// the early return.
        /// </summary>
        [FunctionDoc("Return the zero-based index of the last occurrence of `substring` in `text`. Accepts a `/regular expression/` in place of `substring`. If `substring` is not present in `text`, the result is -1.", Returns = "number", SupportsCIModifier = true)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object LastIndexOf(object text, object substring)
        {
            var corpus = text as string;
            if (corpus != null)
            {
                var pattern = substring as string;
                if (pattern != null)
                {
                    if (pattern.Length == 0)
                        return (decimal) corpus.Length;
                    // Native .NET LastIndexOf differs when comparing to an empty string: it returns
                    // the provided index instead of the index of the end of the string.
                    return (decimal) corpus.LastIndexOf(pattern, StringComparison.Ordinal);
                }
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object LastIndexOfIgnoreCase(object corpus, object pattern)
        {
            return _Seq_LastIndexOfIgnoreCase(corpus, pattern);
        }

        /// <summary>
        /// Keeps the same empty-pattern rule as LastIndexOf so both forms agree: ('ABC', '') gives
        /// 3, and ('abcABC', 'bc') gives 4.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_LastIndexOfIgnoreCase(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as string;
                if (b != null)
                {
                    if (b.Length == 0)
                        return (decimal) a.Length;
                    // Native .NET LastIndexOf differs when comparing to an empty string: it returns
                    // the provided index instead of the index of the end of the string.
                    return (decimal) a.LastIndexOf(b, StringComparison.OrdinalIgnoreCase);
                }
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Matches collects non-overlapping matches scanning left to right, and the last one's
        /// Index is returned. Because matches cannot overlap, /aa/ against 'aaa' finds only the
        /// match at 0 and returns 0, not 1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_LastIndexOfPattern(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as Regex;
                if (b != null)
                {
                    var matches = b.Matches(a);
                    if (matches.Count == 0)
                        return ((decimal) (-1));
                    return (decimal) matches[matches.Count - 1].Index;
                }
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// String length counts UTF-16 code units, so a character outside the Basic Multilingual
        /// Plane counts as 2. Arrays give their element count; dictionaries, numbers, null and
        /// other values give undefined.
        /// </summary>
        [FunctionDoc("Evaluates to the length of the string or array `arg`.", Returns = "number")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Length(object arg)
        {
            switch (arg)
            {
                case string str:
                    return (decimal) str.Length;
                case object[] list:
                    return (decimal) list.Length;
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive prefix test; an empty substring always matches. The IgnoreCase
        /// and Pattern variants below apply the same string-first argument checks.
        /// </summary>
        [FunctionDoc("Evaluates to `true` if `text` starts with `substring`. Accepts a `/regular expression/` in place of `substring`.", Returns = "bool", SupportsCIModifier = true)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object StartsWith(object text, object substring)
        {
            var corpus = text as string;
            if (corpus != null)
            {
                var pattern = substring as string;
                if (pattern != null)
                    return InternBoolean(corpus.StartsWith(pattern, StringComparison.Ordinal));
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Example: 'Hello' starts with 'hE' under OrdinalIgnoreCase.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_StartsWithIgnoreCase(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as string;
                if (b != null)
                    return InternBoolean(a.StartsWith(b, StringComparison.OrdinalIgnoreCase));
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Match returns the leftmost match, so a match starting at 0 exists exactly when the first
        /// match's Index is 0; /b/ against 'abc' first matches at 1 and so gives false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_StartsWithPattern(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as Regex;
                if (b != null)
                {
                    var match = b.Match(a);
                    return InternBoolean(match.Success && match.Index == 0);
                }
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Ordinal, case-sensitive suffix test: EndsWith('file.txt', '.txt') is true, and an empty
        /// suffix always matches.
        /// </summary>
        [FunctionDoc("Evaluates to `true` if `text` ends with `substring`. Accepts a `/regular expression/` in place of `substring`.", Returns = "bool", SupportsCIModifier = true)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object EndsWith(object text, object substring)
        {
            var corpus = text as string;
            if (corpus != null)
            {
                var pattern = substring as string;
                if (pattern != null)
                    return InternBoolean(corpus.EndsWith(pattern, StringComparison.Ordinal));
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_EndsWithIgnoreCase(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as string;
                if (b != null)
                    return InternBoolean(a.EndsWith(b, StringComparison.OrdinalIgnoreCase));
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Only the last non-overlapping match is tested for reaching the end of the string: /b+/
        /// against 'abb' matches 'bb' at 1 with length 2, and 1 + 2 equals 3, so true. With /aa/
        /// against 'aaa' the only match ends at 2, so the result is false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_EndsWithPattern(object corpus, object pattern)
        {
            var a = corpus as string;
            if (a != null)
            {
                var b = pattern as Regex;
                if (b != null)
                {
                    var matches = b.Matches(a);
                    // No match at all is false rather than undefined, because both operands had
                    // the right types.
                    if (matches.Count == 0)
                        return InternBoolean(false);
                    var match = matches[matches.Count - 1];
                    return InternBoolean(match.Index + match.Length == a.Length);
                }
            }

            // Any other combination evaluates to undefined because it cannot be matched against a string value:
            // If arguments are not of the form `string contains (string | /regular expression/)`.
            return Undefined.Value;
        }

        /// <summary>
        /// Only Undefined counts as missing: null, false, 0 and the empty string are all defined,
        /// so Has(null) is true.
        /// </summary>
        [FunctionDoc("Evaluates to `true` if `arg` is defined. Otherwise, if `arg` is undefined, the result is `false`.", Returns = "bool")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptUndefined]
        [AcceptNull]
        public static object Has(object arg)
        {
            return InternBoolean(!(arg is Undefined));
        }

        /// <summary>
        /// Only strings are considered. ToEventKey returns a nullable key, and a null key gives
        /// undefined. UnpackKey splits the key into a timestamp and an arrival order, and only the
        /// arrival order is returned, as a decimal.
        /// </summary>
        [FunctionDoc("Evaluates to the arrival order encoded in `eventId`. The arrival order is a hint that preserves the order of events from the same source that have the same timestamp.", Returns = "number")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Arrived(object eventId)
        {
            switch (eventId)
            {
                case string str:
                    var key = EventAsDocument.ToEventKey(str, false);
                    if (key.HasValue == false)
                        return Undefined.Value;
                    StorageEvent.UnpackKey(key.Value, out var timestamp, out var arrivedOrder);
                    return (decimal) arrivedOrder;
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// AssumeUniversal treats a string without an offset as UTC and AdjustToUniversal converts
        /// one with an offset to UTC, so a time of '10:00+02:00' yields the ticks of 08:00 UTC on
        /// that day. The result is DateTime ticks, 100-nanosecond units since the start of year 1.
        /// </summary>
        [FunctionDoc("Attempt to parse the date/time value encoded in the string `str`. If the value cannot be parsed as a date/time, the result is undefined.", Returns = "number")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object DateTime(object str)
        {
            switch (str)
            {
                case string str2:
                    if (System.DateTime.TryParse(str2, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var datetime) == false)
                        return Undefined.Value;
                    return (decimal) datetime.Ticks;
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Parsed with the invariant culture and returned in ticks: '00:00:01' gives 10,000,000,
        /// and a negative span such as '-01:00:00' gives a negative tick count.
        /// </summary>
        [FunctionDoc("Attempt to parse the time value encoded in the string `str`. If the value cannot be parsed as a time, the result is undefined.", Returns = "number", Example = "TimeSpan('12:34.56')")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object TimeSpan(object str)
        {
            switch (str)
            {
                case string str2:
                    if (System.TimeSpan.TryParse(str2, CultureInfo.InvariantCulture, out var timespan) == false)
                        return Undefined.Value;
                    return (decimal) timespan.Ticks;
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Reads datetime as UTC ticks and offsetHours as possibly fractional hours (5.5 means
        /// +05:30), shifts to that offset and returns ticks since local midnight. Example: 03:00
        /// UTC with offset -7 is 20:00 on the previous local day, giving 720,000,000,000.
        /// </summary>
        [FunctionDoc("Compute the time of day of the date/time `datetime` in the time zone offset `offsetHours`.", Example = "TimeOfDay(Now(), -7)")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object TimeOfDay(object datetime, object offsetHours)
        {
            var ticks = (decimal) datetime;
            var offset = System.TimeSpan.FromHours((double) (decimal) offsetHours);
            var dto = new DateTimeOffset(new System.DateTime((long) ticks, DateTimeKind.Utc)).ToOffset(offset);

            return (decimal) dto.TimeOfDay.Ticks;
        }

        /// <summary>
        /// For a dictionary with a string index, scans keys linearly and returns the first one
        /// equal under OrdinalIgnoreCase in the dictionary's enumeration order, so with keys 'Id'
        /// and 'ID' the result depends on that order. A dictionary with a non-string index is
        /// undefined.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_ElementAtIgnoreCase(object items, object index)
        {
            if (items is IReadOnlyDictionary<string, object> dictionary)
            {
                if (!(index is string key))
                    return Undefined.Value;

                foreach (var existingKey in dictionary.Keys)
                {
                    if (key.Equals(existingKey, StringComparison.OrdinalIgnoreCase))
                        return dictionary[existingKey];
                }
            }

            // Reached for arrays, non-collections, and dictionaries where no key matched;
            // ElementAt then applies its own exact rules.
            return ElementAt(items, index);
        }

        /// <summary>
        /// Arrays take only a decimal index and dictionaries only a string key; any other pairing,
        /// including a string index on an array, is undefined.
        /// </summary>
        [FunctionDoc("Access the element of the array or object `collection` at the index or key `index`.", SupportsCIModifier = true)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object ElementAt(object collection, object index)
        {
            switch (collection)
            {
                case object[] array:
                {
                    // Arrays are indexed numerically.
                    decimal num;
                    switch (index)
                    {
                        case decimal v:
                            num = v;
                            break;
                        default:
                            return Undefined.Value;
                    }
                    // Fractional indexes are rejected before the int cast, which would otherwise
                    // truncate: 1.5 is undefined while 2.0 selects element 2.
                    if (num != Math.Floor(num))
                        return Undefined.Value;
                    var integerIndex = (int) num;
                    // Out of range in either direction is undefined rather than an exception:
                    // index 3 on a three-element array, or -1, gives undefined.
                    if (integerIndex < 0 || integerIndex >= array.Length)
                        return Undefined.Value;
                    return array[integerIndex];
                }
                case IReadOnlyDictionary<string, object> dictionary:
                {
                    // Objects are indexed by property name.
                    switch (index)
                    {
                        case string str:
                            // Exact key lookup; whether it ignores case depends on the comparer of
                            // the dictionary instance, not on this method.
                            if (dictionary.TryGetValue(str, out var value))
                                return value;
                            return Undefined.Value;
                        default:
                            return Undefined.Value;
                    }
                }
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// The collection is checked first, then the predicate must be a Func&lt;object,
        /// object&gt;. An element counts only when the predicate returns a boxed bool true
        /// (true.Equals), so returning 1 or 'true' does not count. Any stops at the first hit; an
        /// empty array or object gives false. For objects only the values are tested.
        /// </summary>
        [FunctionDoc("Evaluates to `true` if the function `predicate` evaluates to `true` for any element of the array or object `collection`.", Returns = "bool", Example = "Some(['0.1', '0.1-pre'], |tag| EndsWith(tag, '-pre'))")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Some(object collection, object predicate)
        {
            IEnumerable<object> values;
            switch (collection)
            {
                case object[] array:
                    values = array;
                    break;
                case IReadOnlyDictionary<string, object> dictionary:
                    values = dictionary.Values;
                    break;
                default:
                    return Undefined.Value;
            }
            var pred = predicate as Func<object, object>;
            if (pred == null)
                return Undefined.Value;
            return InternBoolean(values.Any(e => true.Equals(pred(e))));
        }

        /// <summary>
        /// Same checks as Some, but All stops at the first element whose result is not a boxed
        /// true, and an empty collection gives true because no element fails.
        /// </summary>
        [FunctionDoc("Evaluates to `true` if the function `predicate` evaluates to `true` for all elements of the array or object `collection`.", Returns = "bool", Example = "Every(['0.1', '0.1-pre'], |tag| StartsWith(tag, '0.'))")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Every(object collection, object predicate)
        {
            IEnumerable<object> values;
            switch (collection)
            {
                case object[] array:
                    values = array;
                    break;
                case IReadOnlyDictionary<string, object> dictionary:
                    values = dictionary.Values;
                    break;
                default:
                    return Undefined.Value;
            }
            var pred = predicate as Func<object, object>;
            if (pred == null)
                return Undefined.Value;
            return InternBoolean(values.All(e => true.Equals(pred(e))));
        }

        /// <summary>
        /// Cases are tried in order; the null case is reached only for a real null because type
        /// patterns never match null. Numbers may be decimal or BigInteger. Any other runtime type,
        /// such as a function value, returns Undefined.Value rather than a type name.
        /// </summary>
        [FunctionDoc("Returns the type of `value`, either `'object'`, `'array'`, `'string'`, `'number'`, `'bool'`, `'null'`, or `'undefined'`.", Returns = "string")]
        [AcceptNull]
        [AcceptUndefined]
        public static object TypeOf([Special] object arg)
        {
            switch (arg)
            {
                case IReadOnlyDictionary<string, object> dictionary:
                    return "object";
                case object[] array:
                    return "array";
                case string s:
                    return "string";
                case decimal number:
                    return "number";
                case BigInteger big:
                    return "number";
                case bool boolean:
                    return "bool";
                case Undefined undefined:
                    return "undefined";
                case null:
                    return "null";
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// A decimal is truncated to whole ticks by the long cast, and TimeSpan's double
        /// TotalMilliseconds is cast back to decimal: 15,000,000 ticks gives 1500. A string is
        /// parsed as in TimeSpan(); any other type is undefined.
        /// </summary>
        [FunctionDoc("Evaluates to the total number of milliseconds represented by the time span `timespan`. If `timespan` is a number, it will be interpreted as containing 100-nanosecond ticks. If `timespan` is a string, it will be parsed in the same manner as performed by `TimeSpan()`.", Returns = "number")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object TotalMilliseconds(object timespan)
        {
            switch (timespan)
            {
                case decimal ticks:
                    return (decimal) System.TimeSpan.FromTicks((long) ticks).TotalMilliseconds;
                case string str:
                    if (System.TimeSpan.TryParse(str, CultureInfo.InvariantCulture, out var parsed) == false)
                        return Undefined.Value;
                    return (decimal) parsed.TotalMilliseconds;
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Null and undefined are treated alike, so a missing value and an explicit null both test
        /// as null; _Seq_IsNotNull below is its exact complement.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptUndefined]
        [AcceptNull]
        public static object _Seq_IsNull(object value)
        {
            return InternBoolean(value == null || value is Undefined);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptUndefined]
        [AcceptNull]
        public static object _Seq_IsNotNull(object value)
        {
            return InternBoolean(value != null && !(value is Undefined));
        }

        /// <summary>
        /// The range check runs on the decimal before the long cast so the DateTime constructor
        /// receives valid ticks; fractional ticks are truncated. With DateTimeKind.Utc the
        /// round-trip 'o' format gives seven fractional-second digits and a trailing Z.
        /// </summary>
        [FunctionDoc("Format `datetime` as an ISO-8601 string. The `datetime` argument is interpreted as 100-nanosecond ticks.", Returns = "string")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object ToIsoString(object datetime)
        {
            var ticks = (decimal) datetime;
            if (ticks < System.DateTime.MinValue.Ticks || ticks > System.DateTime.MaxValue.Ticks)
                return Undefined.Value;
            var instant = new System.DateTime((long) ticks, DateTimeKind.Utc);
            return instant.ToString("o");
        }

        /// <summary>
        /// Checked against TimeSpan's tick range before conversion. The 'c' format prints
        /// [-][d.]hh:mm:ss[.fffffff]: 15,000,000 ticks give '00:00:01.5000000', and 900,000,000,000
        /// ticks give '1.01:00:00'.
        /// </summary>
        [FunctionDoc("Format `timespan` as an `d.HH:mm:ss.f` string. The `timespan` argument is interpreted as 100-nanosecond ticks.", Returns = "string")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object ToTimeString(object timespan)
        {
            var ticks = (decimal) timespan;
            if (ticks < System.TimeSpan.MinValue.Ticks || ticks > System.TimeSpan.MaxValue.Ticks)
                return Undefined.Value;
            var span = System.TimeSpan.FromTicks((long) ticks);
            return span.ToString("c");
        }

        /// <summary>
        /// Negative numbers are undefined. Up to ulong.MaxValue the value is truncated to a ulong
        /// and printed with at least eight hex digits: 255 gives '0x000000ff' and 10.7 gives
        /// '0x0000000a'. Larger values go through BigInteger, which also truncates the fraction but
        /// applies no padding.
        /// </summary>
        [FunctionDoc("Format `num` as a hexadecimal string, including leading `0x`. Decimal digits are discarded.", Returns = "string")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [Numeric]
        public static object ToHexString(object num)
        {
            var dnum = (decimal) num;
            if (dnum < 0)
                return Undefined.Value;
            if (dnum > ulong.MaxValue)
            {
                var bnum = new BigInteger(dnum);
                return "0x" + bnum.ToString("x");
            }
            else
            {
                var unum = (ulong) dnum;
                return "0x" + unum.ToString("x8");
            }
        }

        /// <summary>
        /// Returns arg0 unless it is null or undefined; otherwise returns arg1 unchanged, even when
        /// arg1 is itself null or undefined. Coalesce(null, 5) gives 5, and Coalesce(undefined,
        /// null) gives null. Only arg1 is marked Deferred.
        /// </summary>
        [FunctionDoc("Evaluates to the first defined, non-null argument. If no argument meets this requirement, the evaluates to the value of the last argument.", IsVariadic = true)]
        [AcceptNull]
        [AcceptUndefined]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Coalesce([Special] object arg0, [Deferred] [Special] object arg1)
        {
            if (arg0 != null && !(arg0 is Undefined))
                return arg0;
            return arg1;
        }

        /// <summary>
        /// NumberStyles.Any with the invariant culture accepts signs, whitespace, thousands commas,
        /// a decimal point, exponents and parentheses: '1,234.5' gives 1234.5, '(5)' gives -5,
        /// '1e3' gives 1000. A decimal passes through unchanged; unparsable or out-of-range text
        /// and other types are undefined.
        /// </summary>
        [FunctionDoc("Parse string `str` as a number.", Returns = "number")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object ToNumber(object str)
        {
            switch (str)
            {
                case string str2:
                    if (decimal.TryParse(str2, NumberStyles.Any, CultureInfo.InvariantCulture, out var num) == false)
                        return Undefined.Value;
                    return num;
                case decimal number:
                    return number;
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Type checks come first, and an explicitly null length is treated like an omitted one.
        /// start must be a whole number from 0 to the string length inclusive, so
        /// Substring('hello', 5) gives '' while 5.5 or 6 give undefined. ('hello', 1, 3) gives
        /// 'ell' and ('hello', 3, 10) gives 'lo'.
        /// </summary>
        [FunctionDoc("Evaluates to the substring of string `str` from the zero-based index `start`, of `length` characters. If `length` is not specified, or exceeds the number of characters remaining after `start`, the result is the remainder of the string. The result is undefined if start is out of bounds, or if either `start` or `length` is negative.")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object Substring(object str, object start, object length = null)
        {
            if (!(str is string) || !(start is decimal) || length != null && !(length is decimal))
                return Undefined.Value;
            var s = (string) str;
            var x = (decimal) start;
            // Bounds are tested before the int cast, so x is within int range when it is cast.
            if (x < 0 || x > s.Length || (decimal) (int) x != x)
                return Undefined.Value;
            if (length == null)
                return s.Substring((int) x);
            var y = (decimal) length;
            if ((decimal) (int) y != y || y < 0)
                return Undefined.Value;
            // `Length` is surprisingly sloppy. Any request for a sub-slice longer than the remainder
            // of the string simply yields the remainder of the string. So convert to `Substring`.
            if (y + x > s.Length)
                return s.Substring((int) x);
            return s.Substring((int) x, (int) y);
        }

        /// <summary>
        /// Takes exactly two operands, and both must be strings, so a null, number or undefined on
        /// either side yields undefined. Empty strings are ordinary strings: ('', 'a') gives 'a'.
        /// </summary>
        [FunctionDoc("Concatenate all string arguments. No type coercion is performed: the result is undefined if any argument is not a string.", IsVariadic = true)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Concat(object str0, object str1)
        {
            switch (str0, str1)
            {
                case (string a, string b):
                    return a + b;
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Non-strings are undefined; for a string, the value from EventTypeHash.CalculateFrom is
        /// returned as a decimal.
        /// </summary>
        [FunctionDoc("Compute the event type that Seq automatically assigns to `@EventType` from the message template `str`.")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object ToEventType(object str)
        {
            switch (str)
            {
                case string str2:
                    return (decimal) EventTypeHash.CalculateFrom(str2);
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Reads OperatorExecutionContext.Now rather than the system clock directly and returns its
        /// Ticks as a decimal.
        /// </summary>
        [FunctionDoc("Evaluates to the current time, as 100-nanosecond ticks since 00:00:00 on 0001-01-01.", Returns = "number")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Now()
        {
            return (decimal) OperatorExecutionContext.Now.Ticks;
        }

        /// <summary>
        /// Invariant-culture lowering, so the result does not vary with the thread culture; ToUpper
        /// below follows the same rule.
        /// </summary>
        [FunctionDoc("Convert string `str` to lowercase. To compare strings in a case-insensitive manner, use the equality operator and `ci` modifier instead. The result is undefined if `str` is not a string.", Returns = "string")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object ToLower(object str)
        {
            switch (str)
            {
                case string str2:
                    return str2.ToLowerInvariant();
                default:
                    return Undefined.Value;
            }
        }

        [FunctionDoc("Convert string `str` to uppercase. To compare strings in a case-insensitive manner, use the equality operator and `ci` modifier instead. The result is undefined if `str` is not a string.", Returns = "string")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object ToUpper(object str)
        {
            switch (str)
            {
                case string str2:
                    return str2.ToUpperInvariant();
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Serializes in compact form with the shared JsonSerializerSettings, so every call uses
        /// the same converters and culture; AcceptNull admits null, which Json.NET writes as null.
        /// </summary>
        [FunctionDoc("Convert the value `arg` to JSON.", Returns = "string")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [AcceptNull]
        public static object ToJson(object arg)
        {
            return JsonConvert.SerializeObject(arg, Newtonsoft.Json.Formatting.None, JsonSerializerSettings);
        }

        /// <summary>
        /// FloatFormatHandling.String writes non-finite doubles such as NaN as JSON strings, and
        /// PreciseDecimalWriteConverter is registered for writing. The parse-related settings match
        /// those FromJson sets on its reader, keeping date-like text as strings and reading floats
        /// as decimal.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings()
        {
            Formatting = Newtonsoft.Json.Formatting.None,
            FloatFormatHandling = FloatFormatHandling.String,
            Converters = {new PreciseDecimalWriteConverter()},
            // Configure settings referenced by the value reader.
            DateParseHandling = DateParseHandling.None,
            Culture = CultureInfo.InvariantCulture,
            FloatParseHandling = FloatParseHandling.Decimal,
        };

        /// <summary>
        /// Parses exactly one JSON value. An empty or whitespace-only string makes the first Read
        /// return false and gives undefined. The value is read by Serializer.ReadValue, and any
        /// token after it also gives undefined, so '1 2' is rejected. JsonReaderException from
        /// malformed text becomes undefined; other exceptions are not caught.
        /// </summary>
        [FunctionDoc("Parse the JSON-encoded string `json`. If `json` is not a string, or is not valid JSON, the result is undefined. This function has a high runtime cost and should be avoided when possible.")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object FromJson(object json)
        {
            switch (json)
            {
                case string str:
                    var reader = new JsonTextReader(new System.IO.StringReader(str))
                    {
                        DateParseHandling = DateParseHandling.None,
                        Culture = CultureInfo.InvariantCulture,
                        FloatParseHandling = FloatParseHandling.Decimal
                    };
                    try
                    {
                        if (reader.Read() == false)
                            return Undefined.Value;
                        var value = Serializer.ReadValue(reader, null);
                        if (reader.Read() == true)
                            return Undefined.Value;
                        return value;
                    }
                    catch (JsonReaderException)
                    {
                        return Undefined.Value;
                    }
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// When the Keys collection is already an object[] it is returned directly without copying;
        /// otherwise ToArray builds a new array in the dictionary's enumeration order. Arrays and
        /// other values are undefined.
        /// </summary>
        [FunctionDoc("Evaluates to an array containing the keys of the object `obj`. The result is undefined if `obj` is not an object.", Returns = "array")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Keys(object obj)
        {
            switch (obj)
            {
                case IReadOnlyDictionary<string, object> dict:
                    var keys = dict.Keys;
                    if (keys is object[] list)
                        return list;
                    return keys.ToArray();
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Same shortcut as Keys, applied to the Values collection.
        /// </summary>
        [FunctionDoc("Evaluates to an array containing the values of the members of object `obj`. The result is undefined if `obj` is not an object.", Returns = "array")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object Values(object obj)
        {
            switch (obj)
            {
                case IReadOnlyDictionary<string, object> dict:
                    var values = dict.Values;
                    if (values is object[] list)
                        return list;
                    return values.ToArray();
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Part names are looked up ignoring case, so 'Weekday' works. Each accessor reads the
        /// already-shifted DateTimeOffset. 'date' subtracts the local time of day to reach local
        /// midnight and returns that instant as UTC ticks: at offset +10 and local 05:00 it is
        /// 14:00 UTC the previous day. 'weekday' runs from Sunday as 0 to Saturday as 6.
        /// </summary>
        private static readonly Dictionary<string, Func<DateTimeOffset, decimal>> DatePartAccessors = new Dictionary<string, Func<DateTimeOffset, decimal>>(StringComparer.OrdinalIgnoreCase)
        {
            ["date"] = dto => (decimal) (dto - dto.TimeOfDay).UtcTicks,
            ["time"] = dto => (decimal) dto.TimeOfDay.Ticks,
            ["year"] = dto => (decimal) dto.Year,
            ["month"] = dto => (decimal) dto.Month,
            ["day"] = dto => (decimal) dto.Day,
            ["hour"] = dto => (decimal) dto.Hour,
            ["minute"] = dto => (decimal) dto.Minute,
            ["second"] = dto => (decimal) dto.Second,
            ["weekday"] = dto => (decimal) (int) dto.DayOfWeek,
        };

        /// <summary>
        /// datetime must lie in DateTime's tick range and offset within ±14 hours, the limit
        /// DateTimeOffset allows, before any conversion; anything else, or a wrong type, is
        /// undefined. The instant is treated as UTC and shifted by the offset ticks: +10 hours is
        /// 360,000,000,000. An unknown part name is checked after construction and also gives
        /// undefined.
        /// </summary>
        [FunctionDoc("Compute the value of `part` for the date/time `datetime` at time zone offset `offset`. Both `datetime` and `offset` are 100-nanosecond tick values. If `part` is not a string, or not a recognized part name, the result is undefined. See the documentation section on date and time handling for more information.", Returns = "number", Example = "DatePart(Now(), 'weekday', OffsetIn('Australia/Brisbane', Now()))")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object DatePart(object datetime, object part, object offset)
        {
            switch (datetime, part, offset)
            {
                case (decimal dateTicks, string name, decimal offsetTicks) when dateTicks >= System.DateTime.MinValue.Ticks && dateTicks <= System.DateTime.MaxValue.Ticks && offsetTicks >= System.TimeSpan.FromHours(-14).Ticks && offsetTicks <= System.TimeSpan.FromHours(14).Ticks:
                    var dto = new DateTimeOffset(new System.DateTime((long) dateTicks, DateTimeKind.Utc)).ToOffset(System.TimeSpan.FromTicks((long) offsetTicks));
                    if (DatePartAccessors.TryGetValue(name, out var accessor) == false)
                        return Undefined.Value;
                    return accessor(dto);
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Cache keyed by the time zone name as given, compared case-sensitively by the default
        /// comparer. A null TimeZoneInfo is stored for names that could not be resolved, so a
        /// failed name is not looked up again until the cache is cleared. It is shared across
        /// threads, hence ConcurrentDictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TimeZoneInfo> TimeZones = new ConcurrentDictionary<string, TimeZoneInfo>();

        /// <summary>
        /// The parameters are (timezone, instant) while the tuple switch lists (instant, timezone).
        /// ticks must be in DateTime's range and the name non-empty. The result is the UTC offset
        /// in ticks at that instant, daylight saving included, in the form DatePart takes: a zone
        /// at UTC+10 gives 360,000,000,000.
        /// </summary>
        [FunctionDoc("Determine the offset from UTC in time zone `timezone` at instant `instant`. The time zone name must be an IANA time zone name. The `instant` value is specified in 100-nanosecond ticks. See the documentation section on date and time handling for more information.", Returns = "number", Example = "OffsetIn('Australia/Brisbane', Now())")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object OffsetIn(object timezone, object instant)
        {
            switch (instant, timezone)
            {
                case (decimal ticks, string name) when ticks >= System.DateTime.MinValue.Ticks && ticks <= System.DateTime.MaxValue.Ticks && name.Length != 0:
                    if (TimeZones.TryGetValue(name, out var tz) == false)
                    {
                        // IANA names are mapped to Windows ids through TZConvert and then loaded
                        // from the system. Any exception from either step is swallowed, leaving tz
                        // null, which is then cached like a successful result.
                        try
                        {
                            if (TZConvert.TryIanaToWindows(name, out var wtz))
                                tz = TimeZoneInfo.FindSystemTimeZoneById(wtz);
                        }
                        catch
                        {
                        }
                        // When more than 1000 names are cached the whole cache is emptied before
                        // adding, which bounds its size. If two threads resolve the same name at
                        // once, TryAdd keeps the first entry stored, while each caller still uses
                        // its own tz.
                        if (TimeZones.Count > 1000)
                            TimeZones.Clear();
                        TimeZones.TryAdd(name, tz);
                    }
                    if (tz == null)
                        return Undefined.Value;
                    // Kind Utc makes GetUtcOffset treat the ticks as a UTC instant, so the offset
                    // is the one in force at that moment.
                    var instanto = new System.DateTime((long) ticks, DateTimeKind.Utc);
                    return (decimal) tz.GetUtcOffset(instanto).Ticks;
                default:
                    return Undefined.Value;
            }
        }

        /// <summary>
        /// Returns the shared Undefined.Value instance, which other methods here compare against by
        /// reference.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static object _Seq_Undefined()
        {
            return Undefined.Value;
        }
    }
}
