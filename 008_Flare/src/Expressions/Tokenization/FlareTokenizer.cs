/*
 * Turns filter or query text into a stream of tokens. TokenizeAllKinds skips whitespace and `--`
 * comments, then picks a branch by the first remaining character: digits, `'` strings, `@`
 * built-ins, `$` variables, words, regexes, `"` text, or operators. It calls
 * FlareExpressionTokenParsers for multi-character lexemes and leaves `next` on the first
 * unconsumed character. The previous token, taken from Superpower's tokenization state, decides
 * whether `/` opens a regex and whether a word can be a keyword. Tokenize wraps that stream and,
 * for TokenSet.Query, ends it with an error at the first token that queries do not accept.
 */
using Superpower;
using Superpower.Model;
using System;
using System.Collections.Generic;

namespace Flare.Expressions.Tokenization;

/// <summary>
/// Splits filter and query text into tokens. Queries reject some tokens that filters accept.
/// </summary>
internal class FlareTokenizer : Tokenizer<FlareExpressionToken>
{
	/// <summary>
	/// Chosen at construction: Query adds the SQL keywords and rejects some filter-only tokens.
	/// </summary>
	readonly TokenSet _syntax;

	/// <summary>
	/// Single-character token kinds indexed by character code; only codes below 128 fit, and an
	/// entry of zero means the character has no token of its own.
	/// </summary>
	static readonly FlareExpressionToken[] SimpleOps = new FlareExpressionToken[128];

	/// <summary>
	/// A `/` opens a regular expression only at the start or after one of these kinds, where an
	/// operand is expected; after an operand it is division, so `a / b` gives ForwardSlash but `x =
	/// /ab/` gives RegularExpression.
	/// </summary>
	static readonly HashSet<FlareExpressionToken> PreRegexTokens = new HashSet<FlareExpressionToken>
	{
		FlareExpressionToken.And, FlareExpressionToken.Or, FlareExpressionToken.Not,
		FlareExpressionToken.LParen, FlareExpressionToken.LBracket, FlareExpressionToken.Comma,
		FlareExpressionToken.Equal, FlareExpressionToken.NotEqual,
		FlareExpressionToken.Like, FlareExpressionToken.GreaterThan, FlareExpressionToken.GreaterThanOrEqual,
		FlareExpressionToken.LessThan, FlareExpressionToken.LessThanOrEqual, FlareExpressionToken.In, FlareExpressionToken.Is,
		FlareExpressionToken.DoubleAmpersand, FlareExpressionToken.DoubleBar, FlareExpressionToken.BangEquals,
		FlareExpressionToken.DoubleEquals, FlareExpressionToken.Bang, // `!`
		FlareExpressionToken.If, FlareExpressionToken.Then, FlareExpressionToken.Else, // if-then-else ternary
		FlareExpressionToken.Colon,
	};

	/// <summary>
	/// Recognized in both syntaxes, ignoring case, so `AND` becomes And.
	/// </summary>
	public static readonly FlareKeyword[] Keywords =
	{
		new("and", FlareExpressionToken.And),
		new("ci", FlareExpressionToken.CI),
		new("in", FlareExpressionToken.In),
		new("is", FlareExpressionToken.Is),
		new("like", FlareExpressionToken.Like),
		new("not", FlareExpressionToken.Not),
		new("or", FlareExpressionToken.Or),
		new("true", FlareExpressionToken.True),
		new("false", FlareExpressionToken.False),
		new("null", FlareExpressionToken.Null),
		new("if", FlareExpressionToken.If),        // `if cond then val else val` ternary
		new("then", FlareExpressionToken.Then),
		new("else", FlareExpressionToken.Else),
		new("let", FlareExpressionToken.Let),
	};

	/// <summary>
	/// Recognized only in query syntax, so in a filter `select` stays an Identifier.
	/// </summary>
	public static readonly FlareKeyword[] SqlKeywords =
	{
		new("as", FlareExpressionToken.As),
		new("asc", FlareExpressionToken.Asc),
		new("by", FlareExpressionToken.By),
		new("desc", FlareExpressionToken.Desc),
		new("from", FlareExpressionToken.From),
		new("group", FlareExpressionToken.Group),
		new("having", FlareExpressionToken.Having),
		new("limit", FlareExpressionToken.Limit),
		new("order", FlareExpressionToken.Order),
		new("explain", FlareExpressionToken.Explain),
		new("analyze", FlareExpressionToken.Analyze),
		new("lower", FlareExpressionToken.Lower),
		new("select", FlareExpressionToken.Select),
		new("where", FlareExpressionToken.Where),
		new("for", FlareExpressionToken.For),
		new("into", FlareExpressionToken.Into),
		new("lateral", FlareExpressionToken.Lateral),
	};

	/// <summary>
	/// Fills the operator table once; characters not listed keep the zero entry.
	/// </summary>
	static FlareTokenizer()
	{
		SimpleOps['!'] = FlareExpressionToken.Bang;
		SimpleOps['+'] = FlareExpressionToken.Plus;
		SimpleOps['-'] = FlareExpressionToken.Minus;
		SimpleOps['*'] = FlareExpressionToken.Asterisk;
		SimpleOps['/'] = FlareExpressionToken.ForwardSlash;
		SimpleOps['%'] = FlareExpressionToken.Percent;
		SimpleOps['^'] = FlareExpressionToken.Caret;
		SimpleOps['<'] = FlareExpressionToken.LessThan;
		SimpleOps['>'] = FlareExpressionToken.GreaterThan;
		SimpleOps['='] = FlareExpressionToken.Equal;
		SimpleOps[','] = FlareExpressionToken.Comma;
		SimpleOps['.'] = FlareExpressionToken.Period;
		SimpleOps['('] = FlareExpressionToken.LParen;
		SimpleOps[')'] = FlareExpressionToken.RParen;
		SimpleOps['['] = FlareExpressionToken.LBracket;
		SimpleOps[']'] = FlareExpressionToken.RBracket;
		SimpleOps['*'] = FlareExpressionToken.Asterisk;
		SimpleOps['?'] = FlareExpressionToken.QuestionMark;
		SimpleOps[':'] = FlareExpressionToken.Colon;
		SimpleOps['{'] = FlareExpressionToken.LBrace;
		SimpleOps['}'] = FlareExpressionToken.RBrace;
		SimpleOps['|'] = FlareExpressionToken.Bar;
	}

	public FlareTokenizer(TokenSet syntax)
	{
		_syntax = syntax;
	}

	protected override IEnumerable<Result<FlareExpressionToken>> Tokenize(TextSpan stringSpan,
		TokenizationState<FlareExpressionToken> state)
	{
		// In query syntax the first rejected token ends the stream with a single error result, so
		// later input is never tokenized; filter syntax passes every result through.
		foreach (var token in TokenizeAllKinds(stringSpan, state))
		{
			// Some tokens are not valid in queries, report them with a better message.
			if (_syntax == TokenSet.Query && token.HasValue)
			{
				if (token.Value == FlareExpressionToken.TextFragment)
				{
					yield return Result.Empty<FlareExpressionToken>(token.Location, "text fragments are not supported in queries; use `@Message like '%some text%' ci` instead");
					yield break;
				}

				if (token.Value == FlareExpressionToken.DeprecatedCaseSensitiveTextFragment)
				{
					yield return Result.Empty<FlareExpressionToken>(token.Location, "case-sensitive text fragments are deprecated and not supported in queries; use `@Message like '%some text%' instead");
					yield break;
				}

				if (token.Value is FlareExpressionToken.Bang or FlareExpressionToken.BangEquals or FlareExpressionToken.DoubleEquals or FlareExpressionToken.DoubleAmpersand or FlareExpressionToken.DoubleBar)
				{
					// The message quotes the token's own text, for example unsupported operator
					// `&&`.
					yield return Result.Empty<FlareExpressionToken>(token.Location, "unsupported operator `" + token.Location.Until(token.Remainder).ToStringValue() + "`");
					yield break;
				}
			}

			yield return token;
		}
	}

	IEnumerable<Result<FlareExpressionToken>> TokenizeAllKinds(TextSpan stringSpan, TokenizationState<FlareExpressionToken> state)
	{
		// Empty or trivia-only input yields no tokens at all.
		var next = SkipTrivia(stringSpan);

		if (!next.HasValue)
			yield break;

		do
		{
			if (Char.IsDigit(next.Value))
			{
				// Numbers try hex first, then duration, then real: `0x1F` is HexNumber and `5m` is
				// Duration, while `5` fails Duration, which needs a unit, and becomes Number.
				var hexInt = FlareExpressionTokenParsers.HexInteger(next.Location);
				if (hexInt.HasValue)
				{
					// Each branch leaves `next` on the first character after its lexeme, and
					// SkipTrivia at the end of the loop restarts from there.
					next = hexInt.Remainder.ConsumeChar();
					yield return Result.Value(FlareExpressionToken.HexNumber, hexInt.Location, hexInt.Remainder);
				}
				else
				{
					var duration = FlareExpressionTokenParsers.Duration(next.Location);
					if (duration.HasValue)
					{
						next = duration.Remainder.ConsumeChar();
						yield return Result.Value(FlareExpressionToken.Duration, duration.Location, duration.Remainder);
					}
					else
					{
						var real = FlareExpressionTokenParsers.Real(next.Location);
						if (!real.HasValue)
						{
							yield return Result.CastEmpty<TextSpan, FlareExpressionToken>(real);
						}
						else
						{
							yield return Result.Value(FlareExpressionToken.Number, real.Location, real.Remainder);
						}

						next = real.Remainder.ConsumeChar();
					}
				}

				// Only whitespace, end of input or a character with a single-character token may
				// follow a number, so `1.5h` gives Number `1.5` and then an error at `h`, as does
				// `5"`.
				if (next.HasValue && !IsDelimiterStart(next.Value) && !Char.IsWhiteSpace(next.Value))
				{
					// Report errors like `id+1digit` rather than delegating them downstream.
					yield return Result.Empty<FlareExpressionToken>(next.Location, ["digit"]);
				}
			}
			else if (next.Value == '\'')
			{
				var sqlString = FlareExpressionTokenParsers.SqlString(next.Location);
				if (!sqlString.HasValue)
				{
					yield return Result.CastEmpty<string, FlareExpressionToken>(sqlString);
				}

				next = sqlString.Remainder.ConsumeChar();
				// The String token spans both quotes; its unescaped value is not kept.
				yield return Result.Value(FlareExpressionToken.String, sqlString.Location, sqlString.Remainder);
			}
			else if (next.Value == '@') // Built-in identifier
			{
				// The token starts at `@`, and `@continue` marks the first character after it,
				// which is used to tell whether any name followed.
				var start = next.Location;
				var @continue = next.Remainder;
				do
				{
					next = next.Remainder.ConsumeChar();
				} while (next.HasValue && (Char.IsLetterOrDigit(next.Value) || next.Value == '_'));


				// A bare `@` with neither a name nor a following `"` is an error expecting a
				// built-in identifier name.
				if (next.Location == @continue && !(next.HasValue && next.Value == '"'))
				{
					yield return Result.Empty<FlareExpressionToken>(@continue, ["built-in identifier name"]);
				}
				// `@` followed by `"` starts a deprecated case-sensitive text fragment.
				else if (@continue.ConsumeChar().Value == '\"')
				{
					// The quoted text is parsed from the `"`, but the token's span starts at the
					// `@`.
					var caseSensitive = FlareExpressionTokenParsers.CaseInsensitiveTextExpression(@continue);
					if (caseSensitive.HasValue)
					{
						yield return Result.Value(FlareExpressionToken.DeprecatedCaseSensitiveTextFragment, start, caseSensitive.Remainder);
						next = caseSensitive.Remainder.ConsumeChar();
					}
				}
				else
				{
					// For example, `@Message` gives a BuiltInIdentifier covering the `@` and the
					// name.
					yield return Result.Value(FlareExpressionToken.BuiltInIdentifier, start, next.Location);
				}
			}
			else if (next.Value == '$') // Variable
			{
				var start = next.Location;
				var @continue = next.Remainder;
				do
				{
					next = next.Remainder.ConsumeChar();
				} while (next.HasValue && (Char.IsLetterOrDigit(next.Value) || next.Value == '_'));


				if (next.Remainder == @continue)
				{
					yield return Result.Empty<FlareExpressionToken>(@continue, ["variable name"]);
				}
				else
				{
					// `$x` gives a Variable covering the `$` and the name.
					yield return Result.Value(FlareExpressionToken.Variable, start, next.Location);
				}
			}
			else if (Char.IsLetter(next.Value) || next.Value == '_') // Any alphabetic character or an underscore
			{
				// Words run over letters, digits and underscores but must begin with a letter or
				// underscore, so a run that starts with a digit goes to the number branch instead.
				var start = next.Location;
				do
				{
					next = next.Remainder.ConsumeChar();
				} while (next.HasValue && (Char.IsLetterOrDigit(next.Value) || next.Value == '_'));

				var span = start.Until(next.Location);

				// Keyword lookup needs the previous token, so the same text can be a keyword or an
				// Identifier depending on what precedes it.
				if (TryGetKeyword(state.Previous, span, out var kw))
				{
					yield return Result.Value(kw, start, next.Location);
				}
				else
				{
					yield return Result.Value(FlareExpressionToken.Identifier, start, next.Location);
				}
			}
			else if (next.Value == '/' && // regular-expression
					 (!state.Previous.HasValue || PreRegexTokens.Contains(state.Previous.Value.Kind)))
			{
				var reExpr = FlareExpressionTokenParsers.RegularExpression(next.Location);
				if (!reExpr.HasValue)
				{
					yield return Result.CastEmpty<string, FlareExpressionToken>(reExpr);
				}

				// The RegularExpression token spans both slashes.
				yield return Result.Value(FlareExpressionToken.RegularExpression, next.Location, reExpr.Remainder);
				next = reExpr.Remainder.ConsumeChar();
			}
			else if (next.Value == '\"') // text-fragment
			{
				var reExpr = FlareExpressionTokenParsers.CaseInsensitiveTextExpression(next.Location);
				if (!reExpr.HasValue)
				{
					yield return Result.CastEmpty<string, FlareExpressionToken>(reExpr);
				}

				// Double-quoted text becomes a TextFragment here, and Tokenize rejects it later
				// when the syntax is Query.
				yield return Result.Value(FlareExpressionToken.TextFragment, next.Location, reExpr.Remainder);
				next = reExpr.Remainder.ConsumeChar();
			}
			else
			{
				// Two-character operators are tried before the table, so `<=` is one token rather
				// than `<` followed by `=`.
				var compoundOp = FlareExpressionTokenParsers.CompoundOperator(next.Location);
				if (compoundOp.HasValue)
				{
					yield return Result.Value(compoundOp.Value, compoundOp.Location, compoundOp.Remainder);
					next = compoundOp.Remainder.ConsumeChar();
				}
				else if (next.Value < SimpleOps.Length && SimpleOps[next.Value] != 0)
				{
					yield return Result.Value(SimpleOps[next.Value], next.Location, next.Remainder);
					next = next.Remainder.ConsumeChar();
				}
				else
				{
					// An unrecognized character gives an error result with no expectation and is
					// skipped, so tokenizing continues past it.
					yield return Result.Empty<FlareExpressionToken>(next.Location);
					next = next.Remainder.ConsumeChar();
				}
			}

			// Trivia is skipped starting at `next.Location`, so each branch must leave that
			// location on the first character not yet consumed.
			next = SkipTrivia(next.Location);
		}
		while (next.HasValue);
	}

	bool TryGetKeyword(Token<FlareExpressionToken>? previous, TextSpan span, out FlareExpressionToken keyword)
	{
		// A word following `.` is a member name, not a keyword.

		if (previous.HasValue && previous.Value.Kind == FlareExpressionToken.Period)
		{
			keyword = FlareExpressionToken.None;
			return false;
		}

		// The Keywords list is checked first in both syntaxes, and the first text that matches,
		// ignoring case, decides the token.
		foreach (var kw in Keywords)
		{
			if (span.EqualsValueIgnoreCase(kw.Text))
			{
				keyword = kw.Token;
				return true;
			}
		}

		if (_syntax == TokenSet.Query)
		{
			foreach (var kw in SqlKeywords)
			{
				if (span.EqualsValueIgnoreCase(kw.Text))
				{
					keyword = kw.Token;
					return true;
				}
			}
		}

		keyword = FlareExpressionToken.None;
		return false;
	}

	/// <summary>
	/// True only for characters with a single-character token; quotes, letters and digits are not
	/// delimiters.
	/// </summary>
	static bool IsDelimiterStart(char ch) =>
		ch < SimpleOps.Length && SimpleOps[ch] != 0;

	/// <summary>
	/// Consumes whitespace and `--` comments and returns the first significant character, or a
	/// result with no value at end of input.
	/// </summary>
	static Result<char> SkipTrivia(TextSpan span)
	{
		var next = span.ConsumeChar();

		while (next.HasValue)
		{
			switch (next.Value)
			{
				// A lone `-` is returned as significant, for the minus operator; `--` skips to
				// just before the next CR or LF, which the default branch then consumes as
				// whitespace.
				case '-':
				{
					var maybeHyphen = next.Remainder.ConsumeChar();
					if (!maybeHyphen.HasValue || maybeHyphen.Value != '-')
					{
						return next;
					}

					next = maybeHyphen.Remainder.ConsumeChar();

					while (next.HasValue && next.Value != '\r' && next.Value != '\n')
					{
						next = next.Remainder.ConsumeChar();
					}

					break;
				}
				default:
					if (!Char.IsWhiteSpace(next.Value))
					{
						return next;
					}

					next = next.Remainder.ConsumeChar();
					break;
			}
		}

		return next;
	}
}
