/*
 * Names every kind of token the Flare tokenizer emits, with Superpower Token attributes that
 * supply the text for parse error messages. FlareTokenizer yields these values while scanning
 * filter and query text. It picks keywords from its two keyword tables and single-character
 * operators from its SimpleOps table. Some kinds, such as TextFragment and the C-style operators,
 * are produced for filters but become errors when the token set is Query.
 */
using Superpower.Display;

namespace Flare.Expressions.Tokenization;

/// <summary>
/// Superpower uses the Token attributes in parse error messages: Example is shown as the literal
/// text, and Category as the kind of token. Keep each Example equal to the exact text the tokenizer
/// recognizes.
/// </summary>
public enum FlareExpressionToken
{
    /// <summary>
    /// None is the default value and does not stand for any source text.
    /// </summary>
    None,
    
    /// <summary>
    /// Produced for `@` directly followed by a double-quoted string, as in `@"Text"`.
    /// </summary>
    [Token(Category = "case-sensitive text fragment")]
    DeprecatedCaseSensitiveTextFragment,

    /// <summary>
    /// Produced for a double-quoted string; backslash escapes are limited to \\, \", \n, \r and \t.
    /// </summary>
    [Token(Category = "text fragment")]
    TextFragment,

    [Token(Category = "operator", Example = "&&")]
    DoubleAmpersand,

    [Token(Category = "operator", Example = "||")]
    DoubleBar,

    /// <summary>
    /// Bang, BangEquals, DoubleEquals, DoubleAmpersand and DoubleBar are all reported as
    /// unsupported operators in queries.
    /// </summary>
    [Token(Category = "operator", Example = "!")]
    Bang,

    /// <summary>
    /// Both == and = have their own tokens, as do != and &lt;&gt;. Each spelling stays
    /// distinguishable after tokenization.
    /// </summary>
    [Token(Category = "operator", Example = "==")]
    DoubleEquals,

    [Token(Category = "operator", Example = "!=")]
    BangEquals,

    Identifier,

    /// <summary>
    /// Produced for `@` followed by letters, digits or underscores; a bare `@` is an error.
    /// </summary>
    [Token(Category = "built-in identifier")]
    BuiltInIdentifier,

    /// <summary>
    /// Produced for `$` followed by letters, digits or underscores.
    /// </summary>
    Variable,
    /// <summary>
    /// Single-quoted, where two quotes in a row stand for one literal quote, as in 'it''s'.
    /// </summary>
    String,

    /// <summary>
    /// A `/` starts a regular expression only at the start of input or after an operator, keyword,
    /// `(`, `[`, `,` or `:`; elsewhere it is ForwardSlash.
    /// </summary>
    [Token(Category = "regular expression")]
    RegularExpression,

    /// <summary>
    /// Digits with an optional fraction, such as `1.25`, read only after the hex and duration forms
    /// fail.
    /// </summary>
    Number,

    [Token(Category = "hexadecimal number")]
    HexNumber,

    [Token(Example = ",")]
    Comma,

    /// <summary>
    /// A word right after a Period is never turned into a keyword.
    /// </summary>
    [Token(Example = ".")]
    Period,

    [Token(Example = "[")]
    LBracket,

    [Token(Example = "]")]
    RBracket,

    [Token(Example = "(")]
    LParen,

    [Token(Example = ")")]
    RParen,

    [Token(Example = "{")]
    LBrace,

    [Token(Example = "}")]
    RBrace,

    [Token(Example = ":")]
    Colon,

    [Token(Example = "?")]
    QuestionMark,

    [Token(Example = "|")]
    Bar,

    [Token(Category = "operator", Example = "+")]
    Plus,

    [Token(Category = "operator", Example = "-")]
    Minus,

    [Token(Example = "*")]
    Asterisk,

    [Token(Category = "operator", Example = "/")]
    ForwardSlash,

    [Token(Category = "operator", Example = "%")]
    Percent,

    [Token(Category = "operator", Example = "^")]
    Caret,

    [Token(Category = "operator", Example = "<")]
    LessThan,

    [Token(Category = "operator", Example = "<=")]
    LessThanOrEqual,

    [Token(Category = "operator", Example = ">")]
    GreaterThan,

    [Token(Category = "operator", Example = ">=")]
    GreaterThanOrEqual,

    /// <summary>
    /// A lone `=`; `==` becomes DoubleEquals because compound operators are tried first.
    /// </summary>
    [Token(Category = "operator", Example = "=")]
    Equal,

    [Token(Category = "operator", Example = "<>")]
    NotEqual,
    /// <summary>
    /// One or more number and unit pairs, such as `1h30m`; `5ms` reads as milliseconds.
    /// </summary>
    Duration,

    /// <summary>
    /// Keyword tokens. The Example text is the keyword as written in queries.
    /// </summary>
    [Token(Category = "keyword", Example = "and")]
    And,

    /// <summary>
    /// As through Lateral, except the shared keywords among them, are recognised only when the
    /// token set is Query.
    /// </summary>
    [Token(Category = "keyword", Example = "as")]
    As,

    [Token(Category = "keyword", Example = "asc")]
    Asc,

    [Token(Category = "keyword", Example = "by")]
    By,

    [Token(Category = "keyword", Example = "desc")]
    Desc,

    [Token(Category = "keyword", Example = "from")]
    From,

    [Token(Category = "keyword", Example = "group")]
    Group,

    [Token(Category = "keyword", Example = "having")]
    Having,

    [Token(Category = "keyword", Example = "in")]
    In,

    [Token(Category = "keyword", Example = "is")]
    Is,

    [Token(Category = "keyword", Example = "like")]
    Like,

    [Token(Category = "keyword", Example = "limit")]
    Limit,

    [Token(Category = "keyword", Example = "not")]
    Not,

    [Token(Category = "keyword", Example = "or")]
    Or,

    [Token(Category = "keyword", Example = "order")]
    Order,

    [Token(Category = "keyword", Example = "explain")]
    Explain,

    [Token(Category = "keyword", Example = "analyze")]
    Analyze,

    [Token(Category = "keyword", Example = "lower")]
    Lower,

    [Token(Category = "keyword", Example = "select")]
    Select,

    [Token(Category = "keyword", Example = "where")]
    Where,

    [Token(Category = "keyword", Example = "true")]
    True,

    [Token(Category = "keyword", Example = "false")]
    False,

    [Token(Category = "keyword", Example = "null")]
    Null,

    [Token(Category = "keyword", Example = "for")]
    For,

    [Token(Category = "keyword", Example = "ci")]
    CI,

    [Token(Category = "keyword", Example = "if")]
    If,

    [Token(Category = "keyword", Example = "then")]
    Then,

    [Token(Category = "keyword", Example = "else")]
    Else,

    [Token(Category = "keyword", Example = "let")]
    Let,

    [Token(Category = "keyword", Example = "into")]
    Into,

    [Token(Category = "keyword", Example = "lateral")]
    Lateral
}
