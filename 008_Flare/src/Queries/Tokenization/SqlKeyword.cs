/*
 * Pairs a keyword's text with its SqlToken, rejects null text and stores the token as given.
 */
using System;

namespace Flare.Queries.Tokenization
{
    struct SqlKeyword
    {
        public string Text { get; }
        public SqlToken Token { get; }
        public SqlKeyword(string text, SqlToken token)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            this.Text = text;
            this.Token = token;
        }
    }
}
