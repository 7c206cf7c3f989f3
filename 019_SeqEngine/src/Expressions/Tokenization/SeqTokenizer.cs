/*
 * Turns expression text into a stream of SeqExpressionToken results for the Superpower parser.
 * TokenizeAllKinds reads one token at a time and chooses a branch from the first significant
 * character, using SkipTrivia to drop whitespace and `--` comments between tokens. TryGetKeyword
 * and the regex branch both read state.Previous, so how a word or a `/` is classified depends on
 * the token before it. Tokenize then post-processes that stream: under the Query token set it
 * turns text fragments and the Bang, BangEquals, DoubleEquals, DoubleAmpersand and DoubleBar
 * tokens into an error and stops, and under Seq2022 it relabels in, is and like as identifiers.
 */
using Superpower;
using Superpower.Model;
using System;
using System.Collections.Generic;

namespace Seq.Engine.Expressions.Tokenization;

internal class SeqTokenizer : Tokenizer<SeqExpressionToken>
{
	/// <summary>
	/// Only TokenSet.Query enables the SqlKeywords table and the rejections in Tokenize; any other
	/// token set sees only the Keywords table.
	/// </summary>
	readonly TokenSet _syntax;
	/// <summary>
	/// Only Seq2022 changes behaviour here, by reporting in, is and like as identifiers.
	/// </summary>
	readonly LanguageVersion _languageVersion;

	/// <summary>
	/// Lookup indexed by character code for single-character tokens; an entry left at zero counts
	/// as no operator, and callers check the code is below 128 before indexing.
	/// </summary>
	static readonly SeqExpressionToken[] SimpleOps = new SeqExpressionToken[128];

	/// <summary>
	/// Tokens after which `/` starts a regular expression instead of division; for example, in `a =
	/// /x/` the slash follows Equal, but in `a / 2` it follows an Identifier and goes to the
	/// operator branch.
	/// </summary>
	static readonly HashSet<SeqExpressionToken> PreRegexTokens = new HashSet<SeqExpressionToken>
	{
		SeqExpressionToken.And, SeqExpressionToken.Or, SeqExpressionToken.Not,
		SeqExpressionToken.LParen, SeqExpressionToken.LBracket, SeqExpressionToken.Comma,
		SeqExpressionToken.Equal, SeqExpressionToken.NotEqual,
		SeqExpressionToken.Like, SeqExpressionToken.GreaterThan, SeqExpressionToken.GreaterThanOrEqual,
		SeqExpressionToken.LessThan, SeqExpressionToken.LessThanOrEqual, SeqExpressionToken.In, SeqExpressionToken.Is,
		SeqExpressionToken.DoubleAmpersand, SeqExpressionToken.DoubleBar, SeqExpressionToken.BangEquals,
		SeqExpressionToken.DoubleEquals, SeqExpressionToken.Bang, // `!`
		SeqExpressionToken.If, SeqExpressionToken.Then, SeqExpressionToken.Else, // if-then-else ternary
		SeqExpressionToken.Colon,
	};

	/// <summary>
	/// Matched case-insensitively in every token set and checked before SqlKeywords.
	/// </summary>
	public static readonly SeqKeyword[] Keywords =
	{
		new("and", SeqExpressionToken.And),
		new("ci", SeqExpressionToken.CI),
		new("in", SeqExpressionToken.In),
		new("is", SeqExpressionToken.Is),
		new("like", SeqExpressionToken.Like),
		new("not", SeqExpressionToken.Not),
		new("or", SeqExpressionToken.Or),
		new("true", SeqExpressionToken.True),
		new("false", SeqExpressionToken.False),
		new("null", SeqExpressionToken.Null),
		new("if", SeqExpressionToken.If),        // `if cond then val else val` ternary
		new("then", SeqExpressionToken.Then),
		new("else", SeqExpressionToken.Else),
		new("let", SeqExpressionToken.Let),
	};

	/// <summary>
	/// Recognized only when the token set is Query, so in other syntaxes words such as select or
	/// where come out as plain identifiers.
	/// </summary>
	public static readonly SeqKeyword[] SqlKeywords =
	{
		new("as", SeqExpressionToken.As),
		new("asc", SeqExpressionToken.Asc),
		new("by", SeqExpressionToken.By),
		new("desc", SeqExpressionToken.Desc),
		new("from", SeqExpressionToken.From),
		new("group", SeqExpressionToken.Group),
		new("having", SeqExpressionToken.Having),
		new("limit", SeqExpressionToken.Limit),
		new("order", SeqExpressionToken.Order),
		new("explain", SeqExpressionToken.Explain),
		new("analyze", SeqExpressionToken.Analyze),
		new("lower", SeqExpressionToken.Lower),
		new("select", SeqExpressionToken.Select),
		new("where", SeqExpressionToken.Where),
		new("for", SeqExpressionToken.For),
		new("into", SeqExpressionToken.Into),
		new("lateral", SeqExpressionToken.Lateral),
	};

	/// <summary>
	/// Characters not assigned here stay zero, which IsDelimiterStart and the operator branch treat
	/// as having no single-character token.
	/// </summary>
	static SeqTokenizer()
	{
		SimpleOps['!'] = SeqExpressionToken.Bang;
		SimpleOps['+'] = SeqExpressionToken.Plus;
		SimpleOps['-'] = SeqExpressionToken.Minus;
		SimpleOps['*'] = SeqExpressionToken.Asterisk;
		SimpleOps['/'] = SeqExpressionToken.ForwardSlash;
		SimpleOps['%'] = SeqExpressionToken.Percent;
		SimpleOps['^'] = SeqExpressionToken.Caret;
		SimpleOps['<'] = SeqExpressionToken.LessThan;
		SimpleOps['>'] = SeqExpressionToken.GreaterThan;
		SimpleOps['='] = SeqExpressionToken.Equal;
		SimpleOps[','] = SeqExpressionToken.Comma;
		SimpleOps['.'] = SeqExpressionToken.Period;
		SimpleOps['('] = SeqExpressionToken.LParen;
		SimpleOps[')'] = SeqExpressionToken.RParen;
		SimpleOps['['] = SeqExpressionToken.LBracket;
		SimpleOps[']'] = SeqExpressionToken.RBracket;
		SimpleOps['*'] = SeqExpressionToken.Asterisk;
		SimpleOps['?'] = SeqExpressionToken.QuestionMark;
		SimpleOps[':'] = SeqExpressionToken.Colon;
		SimpleOps['{'] = SeqExpressionToken.LBrace;
		SimpleOps['}'] = SeqExpressionToken.RBrace;
		SimpleOps['|'] = SeqExpressionToken.Bar;
	}

	public SeqTokenizer(TokenSet syntax, LanguageVersion languageVersion = LanguageVersion.Latest)
	{
		_syntax = syntax;
		_languageVersion = languageVersion;
	}

	/// <summary>
	/// Each check runs on a successful token only; an error result from TokenizeAllKinds passes
	/// through unchanged.
	/// </summary>
	protected override IEnumerable<Result<SeqExpressionToken>> Tokenize(TextSpan stringSpan,
		TokenizationState<SeqExpressionToken> state)
	{
		foreach (var token in TokenizeAllKinds(stringSpan, state))
		{
			// Some tokens are not valid in queries, report them with a better message.
			if (_syntax == TokenSet.Query && token.HasValue)
			{
				if (token.Value == SeqExpressionToken.TextFragment)
				{
					yield return Result.Empty<SeqExpressionToken>(token.Location, "text fragments are not supported in queries; use `@Message like '%some text%' ci` instead");
					// yield break ends the enumeration, so this error is the last result produced.
					yield break;
				}

				if (token.Value == SeqExpressionToken.DeprecatedCaseSensitiveTextFragment)
				{
					yield return Result.Empty<SeqExpressionToken>(token.Location, "case-sensitive text fragments are deprecated and not supported in queries; use `@Message like '%some text%' instead");
					yield break;
				}

				if (token.Value is SeqExpressionToken.Bang or SeqExpressionToken.BangEquals or SeqExpressionToken.DoubleEquals or SeqExpressionToken.DoubleAmpersand or SeqExpressionToken.DoubleBar)
				{
					// The message quotes the token's source text, which it takes from the span
					// between its location and its remainder.
					yield return Result.Empty<SeqExpressionToken>(token.Location, "unsupported operator `" + token.Location.Until(token.Remainder).ToStringValue() + "`");
					yield break;
				}
			}

			// In the 2022 language version, `in`, `is` and `like` are reported as identifiers
			// so that they can be used as names.
			if (_languageVersion == LanguageVersion.Seq2022 && token.HasValue && token.Value is SeqExpressionToken.In or SeqExpressionToken.Is or SeqExpressionToken.Like)
			{
				// The span is kept as it was; only the kind changes to Identifier.
				yield return Result.Value(SeqExpressionToken.Identifier, token.Location, token.Remainder);
			}
			else
			{
				yield return token;
			}
		}
	}

	/// <summary>
	/// Each branch must leave next on the first character after the token it yields, because
	/// SkipTrivia resumes from next.Location at the bottom of the loop.
	/// </summary>
	IEnumerable<Result<SeqExpressionToken>> TokenizeAllKinds(TextSpan stringSpan, TokenizationState<SeqExpressionToken> state)
	{
		// Input that is empty or holds only whitespace and comments yields no tokens.
		var next = SkipTrivia(stringSpan);

		if (!next.HasValue)
			yield break;

		do
		{
			// A hex integer is tried first, then a duration, then a real number, so the first
			// parser that accepts the text decides the token kind.
			if (Char.IsDigit(next.Value))
			{
				var hexInt = SeqExpressionTokenParsers.HexInteger(next.Location);
				if (hexInt.HasValue)
				{
					next = hexInt.Remainder.ConsumeChar();
					yield return Result.Value(SeqExpressionToken.HexNumber, hexInt.Location, hexInt.Remainder);
				}
				else
				{
					var duration = SeqExpressionTokenParsers.Duration(next.Location);
					if (duration.HasValue)
					{
						next = duration.Remainder.ConsumeChar();
						yield return Result.Value(SeqExpressionToken.Duration, duration.Location, duration.Remainder);
					}
					else
					{
						var real = SeqExpressionTokenParsers.Real(next.Location);
						if (!real.HasValue)
						{
							// The error is yielded, and next still moves on from the failed
							// result's remainder.
							yield return Result.CastEmpty<TextSpan, SeqExpressionToken>(real);
						}
						else
						{
							yield return Result.Value(SeqExpressionToken.Number, real.Location, real.Remainder);
						}

						next = real.Remainder.ConsumeChar();
					}
				}

				// A number must be followed by the end of input, whitespace or a SimpleOps
				// character; for example, `12)` passes because `)` has an entry in that table.
				if (next.HasValue && !IsDelimiterStart(next.Value) && !Char.IsWhiteSpace(next.Value))
				{
					// Report errors like `id+1digit` rather than delegating them downstream.
					yield return Result.Empty<SeqExpressionToken>(next.Location, ["digit"]);
				}
			}
			else if (next.Value == '\'')
			{
				// The token spans from the opening single quote to the point where SqlString
				// stopped.
				var sqlString = SeqExpressionTokenParsers.SqlString(next.Location);
				if (!sqlString.HasValue)
				{
					yield return Result.CastEmpty<string, SeqExpressionToken>(sqlString);
				}

				next = sqlString.Remainder.ConsumeChar();
				yield return Result.Value(SeqExpressionToken.String, sqlString.Location, sqlString.Remainder);
			}
			else if (next.Value == '@') // Built-in identifier
			{
				// @continue marks the character right after `@`; if the scan is still at that
				// position afterwards, no name character followed.
				var start = next.Location;
				var @continue = next.Remainder;
				do
				{
					next = next.Remainder.ConsumeChar();
				} while (next.HasValue && (Char.IsLetterOrDigit(next.Value) || next.Value == '_'));


				// For example, `@Timestamp` becomes a BuiltInIdentifier covering `@Timestamp`,
				// while `@` followed by a space reports that a built-in identifier name was
				// expected.
				if (next.Location == @continue && !(next.HasValue && next.Value == '"'))
				{
					yield return Result.Empty<SeqExpressionToken>(@continue, ["built-in identifier name"]);
				}
				// `@` followed by `"` starts a deprecated case-sensitive text fragment.
				else if (@continue.ConsumeChar().Value == '\"')
				{
					var caseSensitive = SeqExpressionTokenParsers.CaseInsensitiveTextExpression(@continue);
					if (caseSensitive.HasValue)
					{
						// The token starts at the `@`, not at the quote that the parser began
						// from.
						yield return Result.Value(SeqExpressionToken.DeprecatedCaseSensitiveTextFragment, start, caseSensitive.Remainder);
						next = caseSensitive.Remainder.ConsumeChar();
					}
				}
				else
				{
					yield return Result.Value(SeqExpressionToken.BuiltInIdentifier, start, next.Location);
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
					yield return Result.Empty<SeqExpressionToken>(@continue, ["variable name"]);
				}
				else
				{
					// The span runs from `$` up to the first character that is not a letter, digit
					// or underscore.
					yield return Result.Value(SeqExpressionToken.Variable, start, next.Location);
				}
			}
			else if (Char.IsLetter(next.Value) || next.Value == '_') // Any alphabetic character or an underscore
			{
				var start = next.Location;
				do
				{
					next = next.Remainder.ConsumeChar();
				} while (next.HasValue && (Char.IsLetterOrDigit(next.Value) || next.Value == '_'));

				var span = start.Until(next.Location);

				// state.Previous is passed so that a word after a period stays an identifier.
				if (TryGetKeyword(state.Previous, span, out var kw))
				{
					yield return Result.Value(kw, start, next.Location);
				}
				else
				{
					yield return Result.Value(SeqExpressionToken.Identifier, start, next.Location);
				}
			}
			else if (next.Value == '/' && // regular-expression
					 (!state.Previous.HasValue || PreRegexTokens.Contains(state.Previous.Value.Kind)))
			{
				// This branch also runs when there is no previous token, so a leading `/` always
				// starts a regular expression.
				var reExpr = SeqExpressionTokenParsers.RegularExpression(next.Location);
				if (!reExpr.HasValue)
				{
					yield return Result.CastEmpty<string, SeqExpressionToken>(reExpr);
				}

				yield return Result.Value(SeqExpressionToken.RegularExpression, next.Location, reExpr.Remainder);
				next = reExpr.Remainder.ConsumeChar();
			}
			else if (next.Value == '\"') // text-fragment
			{
				// Under the Query token set, Tokenize turns this token into an error.
				var reExpr = SeqExpressionTokenParsers.CaseInsensitiveTextExpression(next.Location);
				if (!reExpr.HasValue)
				{
					yield return Result.CastEmpty<string, SeqExpressionToken>(reExpr);
				}

				yield return Result.Value(SeqExpressionToken.TextFragment, next.Location, reExpr.Remainder);
				next = reExpr.Remainder.ConsumeChar();
			}
			else
			{
				// Compound operators are tried before the single-character table, so a
				// multi-character match takes precedence over its first character.
				var compoundOp = SeqExpressionTokenParsers.CompoundOperator(next.Location);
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
					// An unrecognized character yields an error at its location, and the scan
					// moves past it by one character.
					yield return Result.Empty<SeqExpressionToken>(next.Location);
					next = next.Remainder.ConsumeChar();
				}
			}

			// Starting from next.Location re-reads the current character, which has not yet been
			// consumed by any branch.
			next = SkipTrivia(next.Location);
		}
		while (next.HasValue);
	}

	bool TryGetKeyword(Token<SeqExpressionToken>? previous, TextSpan span, out SeqExpressionToken keyword)
	{
		// A word following `.` is a member name, not a keyword.

		if (previous.HasValue && previous.Value.Kind == SeqExpressionToken.Period)
		{
			keyword = SeqExpressionToken.None;
			return false;
		}

		// Keywords are checked before SqlKeywords and comparisons ignore case, so `AND` and `And`
		// both give And.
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

		keyword = SeqExpressionToken.None;
		return false;
	}

	/// <summary>
	/// Uses the same SimpleOps test as the operator branch, with the same bounds check.
	/// </summary>
	static bool IsDelimiterStart(char ch) =>
		ch < SimpleOps.Length && SimpleOps[ch] != 0;

	/// <summary>
	/// Returns the first significant character, or an empty result at the end of input.
	/// </summary>
	static Result<char> SkipTrivia(TextSpan span)
	{
		var next = span.ConsumeChar();

		while (next.HasValue)
		{
			switch (next.Value)
			{
				case '-':
				{
					// One character of lookahead: a single `-` is returned unchanged so that it
					// becomes Minus.
					var maybeHyphen = next.Remainder.ConsumeChar();
					if (!maybeHyphen.HasValue || maybeHyphen.Value != '-')
					{
						return next;
					}

					next = maybeHyphen.Remainder.ConsumeChar();

					// The line break itself is left in place and is then skipped by the whitespace
					// case.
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
