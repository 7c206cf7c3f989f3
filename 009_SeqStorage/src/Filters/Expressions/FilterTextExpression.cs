/*
 * Holds a text literal and its matching mode, and prints it back as a regex between slashes or as
 * a quoted string.
 */
namespace Seq.Storage.Filters.Expressions
{
    using System;

    class FilterTextExpression : FilterExpression
    {
        readonly string _text;
        readonly FilterTextMatching _matching;

        public FilterTextExpression(string text, FilterTextMatching matching)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            _text = text;
            _matching = matching;
        }

        public string Text => _text;

        public FilterTextMatching Matching => _matching;

        public override string ToString()
        {
            // Regex text is printed raw between slashes, with no escaping.
            if (Matching == FilterTextMatching.RegularExpression)
                return "/" + Text + "/";

            if (Matching == FilterTextMatching.RegularExpressionInsensitive)
                return "/" + Text + "/i";

            // Backslashes are doubled before the other replacements; otherwise the backslash added
            // before a quote would itself be doubled. For example, sensitive text a"b prints as
            // @"a\"b".
            return (Matching == FilterTextMatching.Sensitive ? "@" : "") +
                   "\"" + Text
                       .Replace ("\\", "\\\\")
                       .Replace ("\"", "\\\"")
                       .Replace ("\r", "\\r")
                       .Replace ("\n", "\\n") + 
                   "\"";
        }
    }
}
