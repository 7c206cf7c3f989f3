/*
 * A literal value of any type, kept together with the source text it came from when that is given,
 * and printed back in filter syntax.
 */
namespace Seq.Storage.Filters.Expressions
{
    using System;
    using System.Globalization;

    class FilterConstantExpression : FilterExpression
    {
        readonly object _constantValue;
        readonly string _literal;

        public FilterConstantExpression(object constantValue, string literal = null)
        {
            _constantValue = constantValue;
            _literal = literal;
        }

        public object ConstantValue { get { return _constantValue; } }

        public override string ToString()
        {
            // Source text, when present, takes precedence over formatting the value.
            if (_literal != null)
                return _literal;

            if (_constantValue == null)
                return "null";

            if (_constantValue is bool)
                return (bool)_constantValue ? "true" : "false";

            var s = _constantValue as string;
            if (s != null)
                return new FilterTextExpression(s, FilterTextMatching.Sensitive).ToString();

            var formattable = _constantValue as IFormattable;
            // The invariant culture keeps the decimal point a dot, so 1.5 never prints as 1,5.
            if (formattable != null)
                return formattable.ToString(null, CultureInfo.InvariantCulture);

            return _constantValue.ToString();
        }
    }
}
