/*
 * Wraps a piece of filter text with its matching mode so string operations (contains, equals,
 * index, starts with, ends with) can be evaluated between two literals. Regex modes compile
 * patterns up front and leave the plain text null, while other modes keep the text. Each operation
 * first takes the regex path when this literal is a pattern, and otherwise uses RankMatching to
 * choose between an ordinal and an invariant case-insensitive comparison. When both sides are
 * patterns, operations report no match (false or -1).
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Compilation
{
    internal class TextLiteral
    {
        private readonly string _literalValue;
        /// <summary>
        /// _refind finds a match anywhere, and Multiline lets ^ and $ match at line boundaries;
        /// _rewhole anchors the pattern to the whole input for equality tests.
        /// </summary>
        private readonly Regex _refind, _rewhole;
        private readonly FilterTextMatching _matching;

        public TextLiteral(string text, FilterTextMatching matching)
        {
            if (matching == FilterTextMatching.RegularExpression ||
                matching == FilterTextMatching.RegularExpressionInsensitive)
            {
                var options = RegexOptions.None;

                if (matching == FilterTextMatching.RegularExpressionInsensitive)
                    options = RegexOptions.IgnoreCase;

                _refind = new Regex(text, options | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Multiline);
                // The non-capturing group keeps alternations inside the anchors: "a|b" becomes
                // "^(?:a|b)$" rather than "^a|b$".
                _rewhole = new Regex("^(?:" + text + ")$", options | RegexOptions.ExplicitCapture);
            }
            else
            {
                _literalValue = text;
            }

            _matching = matching;
        }

        public bool IsContainedWithin(TextLiteral corpus)
        {
            if (_refind != null)
            {
                if (corpus._refind != null)
                    return false;

                return _refind.IsMatch(corpus._literalValue);
            }

            if (RankMatching(corpus) == FilterTextMatching.Exact)
                return corpus._literalValue.Contains(_literalValue);

            return _compare.IndexOf(corpus._literalValue, _literalValue, CompareOptions.IgnoreCase) >= 0;
        }

        public bool IsEqualTo(TextLiteral comparand)
        {
            // Equality works both ways: whichever side is a pattern is matched whole against the
            // other side's text.
            if (_rewhole != null && comparand._rewhole != null)
                return false;

            var regex = _rewhole ?? comparand._rewhole;
            if (regex != null)
            {
                var possibility = _literalValue ?? comparand._literalValue;
                return regex.IsMatch(possibility);
            }

            if (RankMatching(comparand) == FilterTextMatching.Exact)
                return comparand._literalValue.Equals(_literalValue);

            return _compare.Compare(comparand._literalValue, _literalValue, CompareOptions.IgnoreCase) == 0;
        }

        public FilterTextMatching Matching => _matching;

        public string Text => _literalValue;

        /// <summary>
        /// The other literal's mode wins unless it is Exact. For example, if this literal is Exact
        /// and the other uses any other mode, the comparison is case-insensitive; if both are
        /// Exact, it is ordinal.
        /// </summary>
        FilterTextMatching RankMatching(TextLiteral textLiteral)
        {
            if (textLiteral._matching != FilterTextMatching.Exact)
                return textLiteral._matching;

            return _matching;
        }

        /// <summary>
        /// Returns the zero-based position of the first match in the corpus, or -1 when there is
        /// none; e.g. "lo" in "hello" gives 3.
        /// </summary>
        public decimal IndexWithin(TextLiteral corpus)
        {
            if (_refind != null)
            {
                if (corpus._refind != null)
                    return -1;

                var match = _refind.Match(corpus._literalValue);
                if (!match.Success)
                    return -1;

                return match.Index;
            }

            if (RankMatching(corpus) == FilterTextMatching.Exact)
                return corpus._literalValue.IndexOf(_literalValue, StringComparison.Ordinal);

            return _compare.IndexOf(corpus._literalValue, _literalValue, CompareOptions.IgnoreCase);
        }

        public bool IsStartOf(TextLiteral corpus)
        {
            if (_refind != null)
            {
                if (corpus._refind != null)
                    return false;

                var match = _refind.Match(corpus._literalValue);
                // The leftmost match must begin at position 0; a match later in the text does not
                // count.
                return match.Success && match.Index == 0;
            }

            if (RankMatching(corpus) == FilterTextMatching.Exact)
                return corpus._literalValue.StartsWith(_literalValue, StringComparison.Ordinal);

            return _compare.IndexOf(corpus._literalValue, _literalValue, CompareOptions.IgnoreCase) == 0;
        }

        public bool IsEndOf(TextLiteral corpus)
        {
            if (_refind != null)
            {
                if (corpus._refind != null)
                    return false;

                var matches = _refind.Matches(corpus._literalValue);
                if (matches.Count == 0) return false;

                // Only the last non-overlapping match is checked, and it must end exactly at the
                // corpus length; e.g. pattern "o" in "foo" matches at 1 and 2, and the last ends
                // at 3, so the result is true.
                var match = matches[matches.Count - 1];
                return match.Index + match.Length == corpus._literalValue.Length;
            }

            if (RankMatching(corpus) == FilterTextMatching.Exact)
                return corpus._literalValue.EndsWith(_literalValue, StringComparison.Ordinal);

            return _compare.IsSuffix(corpus._literalValue, _literalValue, CompareOptions.IgnoreCase);
        }

        /// <summary>
        /// A shared invariant-culture comparer, so case-insensitive results do not vary with the
        /// current culture.
        /// </summary>
        static readonly CompareInfo _compare = CultureInfo.InvariantCulture.CompareInfo;
    }
}
