/*
 * Holds the runtime operators that the compiler finds by name and parameter count. Every method
 * takes and returns boxed values. Boolean results come from two shared boxes. In the text,
 * indexing and conversion operators, operands of the wrong type or text that cannot be parsed give
 * Undefined.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Seq.Storage.Structured;

namespace Seq.Storage.Filters.Compilation
{
    /// <summary>
    /// Runtime implementations of filter operators, found by name. Values are null, bool, decimal,
    /// string, Regex, dictionaries and lists; dates and spans are decimal ticks. Unless a method
    /// carries AcceptUndefined or AcceptNull, such an operand gives Undefined without calling it;
    /// Numeric, NumericComparable and Boolean methods get only operands of those types.
    /// </summary>
    static class Operators
    {
        /// <summary>
        /// With these shared boxes, every boolean result is one of two objects, which true.Equals
        /// in the compiler still treats as ordinary bools.
        /// </summary>
        static readonly object InternedTrueValue = true, InternedFalseValue = false;

        static object InternBoolean(bool value)
        {
            return value ? InternedTrueValue : InternedFalseValue;
        }

        [Numeric]
        public static object Add(object left, object right) { return (decimal)left + (decimal)right; }

        [Numeric]
        public static object Subtract(object left, object right) { return (decimal)left - (decimal)right; }

        [Numeric]
        public static object Multiply(object left, object right) { return (decimal)left * (decimal)right; }

        [Numeric]
        public static object Divide(object left, object right)
        {
            // A zero divisor gives Undefined instead of decimal division throwing.
            if ((decimal)right == 0) return Undefined.Value;
            return (decimal)left / (decimal)right;
        }

        [Numeric]
        public static object Modulo(object left, object right)
        {
            if ((decimal)right == 0) return Undefined.Value;
            // The same applies to modulo; the result takes the dividend's sign, so -7 % 3 is -1.
            return (decimal)left % (decimal)right;
        }

        [Numeric]
        public static object Power(object left, object right)
        {
            // The power is computed in double and converted back, so the result has only double
            // precision; 2 to the 0.5 gives about 1.414213562373.
            return (decimal)Math.Pow((double)(decimal)left, (double)(decimal)right);
        }

        [Numeric]
        public static object Round(object value, object places)
        {
            // Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3; a fractional
            // places value is truncated.
            return Math.Round((decimal)value, (int)(decimal)places, MidpointRounding.AwayFromZero);
        }

        [Numeric]
        public static object Negate(object operand) { return -(decimal)operand; }

        [Boolean]
        public static object Not(object operand) { return InternBoolean(!(bool)operand); }

        [NumericComparable]
        public static object LessThan(object left, object right) { return InternBoolean((decimal)left < (decimal)right); }

        [NumericComparable]
        public static object LessThanOrEqual(object left, object right) { return InternBoolean((decimal)left <= (decimal)right); }

        [NumericComparable]
        public static object GreaterThan(object left, object right) { return InternBoolean((decimal)left > (decimal)right); }

        [NumericComparable]
        public static object GreaterThanOrEqual(object left, object right) { return InternBoolean((decimal)left >= (decimal)right); }

        /// <summary>
        /// Null equals only null; strings compare ordinally, and other values use object Equals, so
        /// decimal 1 and the string "1" are unequal.
        /// </summary>
        [AcceptNull]
        public static object Equal(object left, object right) { return InternBoolean(AreEqual(left, right, StringComparison.Ordinal)); }

        [AcceptNull]
        public static object NotEqual(object left, object right) { return InternBoolean(!AreEqual(left, right, StringComparison.Ordinal)); }

        [AcceptNull]
        public static object _Seq_EqualIgnoreCase(object left, object right) { return InternBoolean(AreEqual(left, right, StringComparison.OrdinalIgnoreCase)); }

        [AcceptNull]
        public static object _Seq_NotEqualIgnoreCase(object left, object right) { return InternBoolean(!AreEqual(left, right, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>
        /// Patterns given for equality are anchored, so IsMatch tests the whole value.
        /// </summary>
        public static object _Seq_EqualPattern(object left, object right)
        {
            // A non-string value or a pattern that is not a Regex gives false here and true in the
            // not-equal version, so the two answers are opposite whenever the methods are called.
            if (!(left is string s) || !(right is Regex re)) return InternedFalseValue;
            return InternBoolean(re.IsMatch(s));
        }

        public static object _Seq_NotEqualPattern(object left, object right)
        {
            if (!(left is string s) || !(right is Regex re)) return InternedTrueValue;
            return InternBoolean(!re.IsMatch(s));
        }

        [AcceptNull]
        [AcceptUndefined]
        public static object _Seq_IsNull(object operand) { return InternBoolean(operand == null || operand is Undefined); }

        [AcceptNull]
        [AcceptUndefined]
        public static object _Seq_IsNotNull(object operand) { return InternBoolean(operand != null && !(operand is Undefined)); }

        /// <summary>
        /// Delegates to Equal, so is and = give the same result.
        /// </summary>
        [AcceptNull]
        public static object _Seq_Is(object left, object right) { return Equal(left, right); }

        [AcceptNull]
        [AcceptUndefined]
        public static object Has(object operand) { return InternBoolean(!(operand is Undefined)); }

        [AcceptNull]
        [AcceptUndefined]
        public static object Coalesce(object operand, object alternative)
        {
            // Both null and Undefined fall back to the alternative, which is returned as it is
            // even if it is itself null or Undefined.
            return operand == null || operand is Undefined ? alternative : operand;
        }

        /// <summary>
        /// Goes through TextIndex, so a non-string on either side gives Undefined rather than
        /// false.
        /// </summary>
        public static object Contains(object corpus, object pattern) { return TextIndex(corpus, pattern, StringComparison.Ordinal, i => InternBoolean(i >= 0)); }

        public static object _Seq_ContainsIgnoreCase(object corpus, object pattern) { return TextIndex(corpus, pattern, StringComparison.OrdinalIgnoreCase, i => InternBoolean(i >= 0)); }

        public static object _Seq_ContainsPattern(object corpus, object pattern) { return Match(corpus, pattern, m => InternBoolean(m.Success)); }

        /// <summary>
        /// An absent pattern gives -1 as a decimal.
        /// </summary>
        public static object IndexOf(object corpus, object pattern) { return TextIndex(corpus, pattern, StringComparison.Ordinal, i => (decimal)i); }

        public static object _Seq_IndexOfIgnoreCase(object corpus, object pattern) { return TextIndex(corpus, pattern, StringComparison.OrdinalIgnoreCase, i => (decimal)i); }

        /// <summary>
        /// Gives the start of the first match, or -1 when nothing matches.
        /// </summary>
        public static object _Seq_IndexOfPattern(object corpus, object pattern) { return Match(corpus, pattern, m => m.Success ? (decimal)m.Index : -1m); }

        public static object StartsWith(object corpus, object pattern) { return Text(corpus, pattern, (c, p) => c.StartsWith(p, StringComparison.Ordinal)); }

        public static object _Seq_StartsWithIgnoreCase(object corpus, object pattern) { return Text(corpus, pattern, (c, p) => c.StartsWith(p, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>
        /// Only the first match is examined, and it must begin at index 0.
        /// </summary>
        public static object _Seq_StartsWithPattern(object corpus, object pattern) { return Match(corpus, pattern, m => InternBoolean(m.Success && m.Index == 0)); }

        public static object EndsWith(object corpus, object pattern) { return Text(corpus, pattern, (c, p) => c.EndsWith(p, StringComparison.Ordinal)); }

        public static object _Seq_EndsWithIgnoreCase(object corpus, object pattern) { return Text(corpus, pattern, (c, p) => c.EndsWith(p, StringComparison.OrdinalIgnoreCase)); }

        public static object _Seq_EndsWithPattern(object corpus, object pattern)
        {
            if (!(corpus is string s) || !(pattern is Regex re)) return Undefined.Value;
            // All matches are scanned, because the match that ends at the end need not be the
            // first; with pattern a on "aba", the first match is at 0 but the second ends at 3.
            return InternBoolean(re.Matches(s).Cast<Match>().Any(m => m.Index + m.Length == s.Length));
        }

        public static object Length(object operand)
        {
            if (operand is string s) return (decimal)s.Length;
            // Lists give their element count and objects their entry count.
            if (operand is IReadOnlyCollection<object> c) return (decimal)c.Count;
            return Undefined.Value;
        }

        /// <summary>
        /// Invariant casing keeps the result independent of culture.
        /// </summary>
        public static object ToLower(object operand) { return operand is string s ? s.ToLowerInvariant() : Undefined.Value; }

        public static object ToUpper(object operand) { return operand is string s ? s.ToUpperInvariant() : Undefined.Value; }

        public static object Substring(object operand, object start, object length)
        {
            // A start equal to the length gives an empty string; a fractional start is truncated,
            // so 1.7 acts as 1.
            if (!(operand is string s) || !(start is decimal st) || st < 0 || st > s.Length) return Undefined.Value;
            // Length is null only when the call gave two operands, since an explicit null is
            // stopped before the call; the rest of the string is returned.
            if (length == null) return s.Substring((int)st);
            // For example, "hello" with start 1 and length 3 gives "ell", while start 3 with
            // length 3 runs past 5 characters and gives Undefined.
            if (!(length is decimal len) || len < 0 || st + len > s.Length) return Undefined.Value;
            return s.Substring((int)st, (int)len);
        }

        /// <summary>
        /// Array elements by number, dictionary entries by name.
        /// </summary>
        public static object ElementAt(object items, object index)
        {
            if (items is IReadOnlyList<object> list && index is decimal d)
                return d >= 0 && d < list.Count && d == Math.Floor(d) ? list[(int)d] : Undefined.Value;
            if (items is IReadOnlyDictionary<string, object> dict && index is string name)
                return dict.TryGetValue(name, out var value) ? value : Undefined.Value;
            return Undefined.Value;
        }

        public static object Now()
        {
            return OperatorExecutionContext.Now;
        }

        /// <summary>
        /// Parses an ISO-8601 date, giving its UTC ticks.
        /// </summary>
        public static object DateTime(object text)
        {
            // A date with no offset is taken as UTC; one that has an offset is converted to UTC.
            if (text is string s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto))
                return (decimal)dto.UtcTicks;
            return Undefined.Value;
        }

        /// <summary>
        /// A span such as 1.02:03:04 or a duration such as 30s, 5m, 2h, 1d or 100ms, as ticks.
        /// </summary>
        public static object TimeSpan(object text)
        {
            if (!(text is string s)) return Undefined.Value;
            // Standard span syntax is tried first, so a bare "5" parses as five days.
            if (System.TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var ts))
                return (decimal)ts.Ticks;

            // Fractional amounts are allowed, so 1.5h gives 1.5 × 36,000,000,000 = 54,000,000,000
            // ticks.
            var m = Regex.Match(s, "^([0-9]+(\\.[0-9]+)?)(ms|d|h|m|s)$");
            if (!m.Success) return Undefined.Value;
            var n = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            switch (m.Groups[3].Value)
            {
                case "d": return n * System.TimeSpan.TicksPerDay;
                case "h": return n * System.TimeSpan.TicksPerHour;
                case "m": return n * System.TimeSpan.TicksPerMinute;
                case "s": return n * System.TimeSpan.TicksPerSecond;
                // Only ms can reach this branch.
                default: return n * System.TimeSpan.TicksPerMillisecond;
            }
        }

        [Numeric]
        public static object TimeOfDay(object ticks, object offsetHours)
        {
            // The offset is added in hours and the result is wrapped into one day; adding a day
            // before the second modulo keeps it non-negative, so 01:00 with offset -3 gives -2h,
            // which becomes the ticks for 22:00.
            var local = (decimal)ticks + (decimal)offsetHours * System.TimeSpan.TicksPerHour;
            var day = (decimal)System.TimeSpan.TicksPerDay;
            return (local % day + day) % day;
        }

        [Numeric]
        public static object ToIsoString(object ticks)
        {
            var t = (decimal)ticks;
            // Values outside the DateTime range give Undefined; the cast to long truncates
            // fractional ticks.
            if (t < System.DateTime.MinValue.Ticks || t > System.DateTime.MaxValue.Ticks) return Undefined.Value;
            return new System.DateTime((long)t, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);
        }

        [Numeric]
        public static object ToHexString(object number)
        {
            var d = (decimal)number;
            // Only whole numbers from 0 to ulong.MaxValue are converted; 255 gives "0xff".
            if (d < 0 || d > ulong.MaxValue || d != Math.Floor(d)) return Undefined.Value;
            return "0x" + ((ulong)d).ToString("x", CultureInfo.InvariantCulture);
        }

        public static object ToNumber(object operand)
        {
            if (operand is decimal) return operand;
            // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding white
            // space, so "1e3" gives 1000, while thousands separators are rejected.
            if (operand is string s && decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            return Undefined.Value;
        }

        public static object ToEventType(object text)
        {
            // The hash is returned as a decimal so it compares with the EventType built-in
            // property.
            return text is string s ? (decimal)EventTypeHash.CalculateFrom(s) : Undefined.Value;
        }

        static bool AreEqual(object left, object right, StringComparison comparison)
        {
            // The comparison mode applies only when both sides are strings; otherwise Equals is
            // used, so 1m and 1.0m are equal.
            if (left is string ls && right is string rs)
                return string.Equals(ls, rs, comparison);
            return Equals(left, right);
        }

        /// <summary>
        /// With ordinal comparison an empty pattern is found at index 0, so Contains with "" is
        /// true.
        /// </summary>
        static object TextIndex(object corpus, object pattern, StringComparison comparison, Func<int, object> result)
        {
            if (!(corpus is string c) || !(pattern is string p)) return Undefined.Value;
            return result(c.IndexOf(p, comparison));
        }

        static object Text(object corpus, object pattern, Func<string, string, bool> test)
        {
            if (!(corpus is string c) || !(pattern is string p)) return Undefined.Value;
            return InternBoolean(test(c, p));
        }

        static object Match(object corpus, object pattern, Func<Match, object> result)
        {
            if (!(corpus is string c) || !(pattern is Regex re)) return Undefined.Value;
            return result(re.Match(c));
        }
    }
}
