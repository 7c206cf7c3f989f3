/*
 * Turns SQL-style query text into a `Query` tree by tokenizing it with `FlareTokenizer` using the
 * query token set, then running Superpower combinators over the tokens. The static readonly fields
 * below build the grammar from small parsers (labels, projections, groupings, orderings, options)
 * up to whole clauses, and `Query` chains the clauses in a fixed order. Static field initializers
 * run in textual order, so each field must be declared after any field it reads. `ParseExact`
 * reports failure by throwing. `TryParse` collects error messages, adds hints about C-style
 * syntax, and tries a rewritten query to offer a suggestion.
 */
using System.Diagnostics.CodeAnalysis;
using Flare.Expressions.Ast;
using Flare.Expressions.Parser;
using Flare.Expressions.Tokenization;
using Flare.Queries.Ast;
using Flare.Util.Superpower;
using JetBrains.Annotations;
using Superpower;
using Superpower.Parsers;
using static Superpower.Combinators;
using static Superpower.Parsers.Token;

namespace Flare.Queries.Parser;

using Ordering = Flare.Queries.Ast.Ordering;

[PublicAPI]
public static class QueryParser
{
	/// <summary>
	/// Uses Superpower's `Parse`, which throws on a parse failure instead of returning a result.
	/// </summary>
	public static Query ParseExact(string query)
	{
		if (query == null) throw new ArgumentNullException(nameof(query));

		var tokenizer = new FlareTokenizer(TokenSet.Query);
		var tokenization = tokenizer.Tokenize(query);
		return Root.Parse(tokenization);
	}

	/// <summary>
	/// On success, only `root` is set. On failure, `errors` holds the tokenizer or parser message
	/// followed by any hints. `suggestion` is non-null only when the rewritten text also parses to
	/// the end.
	/// </summary>
	public static bool TryParse(
		string expression,
		out Query? root,
		out string[]? errors,
		out string? suggestion
	)
	{
		if (expression == null) throw new ArgumentNullException(nameof(expression));

		var tokenizer = new FlareTokenizer(TokenSet.Query);
		var tokenizationResult = tokenizer.TryTokenize(expression);
		var collectedErrors = new List<string>();
		if (!tokenizationResult.HasValue)
			collectedErrors.Add(tokenizationResult.ToString());
		else
		{
			var parseResult = Root.TryParse(tokenizationResult.Value);
			if (parseResult.HasValue)
			{
				root = parseResult.Value;
				errors = null;
				suggestion = null;
				return true;
			}

			collectedErrors.Add(parseResult.ToString());
		}

		// These hints check the raw text rather than tokens, and each is added whenever its
		// substring appears.
		if (expression.Contains('"'))
			collectedErrors.Add(
				"Double-quoted strings are not supported here; SQL queries use 'single-quoted' string syntax."
			);

		if (new[] { "==", "!=", "!", "&&", "||" }.Any(expression.Contains))
			collectedErrors.Add(
				"SQL queries only support `=`, `<>`, `and`, `or`, and `not` in logical expressions."
			);

		if (expression.Contains('$'))
			collectedErrors.Add(
				"Shorthand `$` syntax for event types is not supported here; instead, compare the `0x`-formatted hex value with `@EventType`."
			);

		// The order of replacements matters: `!=` is replaced before `!`, so `a != b` becomes `a
		// <> b` rather than `a not = b`. For example, `a == "x" && b` becomes `a = 'x'  and  b`,
		// and the final step collapses that to `a = 'x' and b`.
		var suggestedQuery = expression
			.Replace('"', '\'')
			.Replace("==", "=")
			.Replace("!=", "<>")
			.Replace("!", "not ")
			.Replace("&&", " and ")
			.Replace("||", " or ")
			.Replace("  ", " ");
		var suggestedTokenizationResult = tokenizer.TryTokenize(suggestedQuery);
		if (suggestedTokenizationResult.HasValue)
		{
			var suggestedParseResult = Root.TryParse(suggestedTokenizationResult.Value);
			if (suggestedParseResult.HasValue)
				suggestion = suggestedQuery;
			else
				suggestion = null;
		}
		else
			suggestion = null;

		root = null;
		errors = collectedErrors.ToArray();
		return false;
	}

	/// <summary>
	/// Parses `as name` and yields the identifier's text.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, string> Label =
		IgnoreThen(
			EqualTo(FlareExpressionToken.As),
			EqualTo(FlareExpressionToken.Identifier).Select(t => t.ToStringValue())
		);

	private static readonly TokenListParser<FlareExpressionToken, FlareExpression>
		ExpressionValue = FlareExpressionParser.Expr;

	/// <summary>
	/// A projection is an expression with an optional label, and the label is null when absent.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, Column> Projection =
		ExpressionValue.SelectMany(
			v => OptionalOrDefault(Label),
			(v, l) => new Column(v, l)
		);

	/// <summary>
	/// A bare `*` becomes a wildcard column with no label.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, Column> Star =
		Value(EqualTo(FlareExpressionToken.Asterisk), new Column(new FlareWildcardExpression(FlareExpressionWildcard.Every), null));

	/// <summary>
	/// `Star` is tried first, and at least one comma-separated column is required after `select`.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, SelectClause> Select =
		IgnoreThen(EqualTo(FlareExpressionToken.Select), Or(Star, Projection)
				.AtLeastOnceDelimitedBy(EqualTo(FlareExpressionToken.Comma))
				.Select(p => p.ToArray())
				.Select(projections => new SelectClause(projections))
		);

	private static readonly TokenListParser<FlareExpressionToken, IntoClause> Into =
		IgnoreThen(EqualTo(FlareExpressionToken.Into), EqualTo(FlareExpressionToken.Variable))
			.Select(v => new IntoClause(v.ToStringValue()));

	private static readonly TokenListParser<FlareExpressionToken, WhereClause> Where =
		IgnoreThen(EqualTo(FlareExpressionToken.Where), FlareExpressionParser.Expr.Named("where clause predicate"))
			.Select(e => new WhereClause(e));

	/// <summary>
	/// Re-parses the text of a single duration token into a `TimeValue`.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, TimeValue> DurationTimeValue =
		Apply(EqualTo(FlareExpressionToken.Duration), FlareExpressionTokenParsers.DurationTimeValue);

	/// <summary>
	/// Matches `time(&lt;duration&gt;)`, with `time` compared case-insensitively.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, TimeGrouping> TimeGrouping =
		EqualTo(FlareExpressionToken.Identifier)
			.Where(t => t.Span.EqualsValueIgnoreCase("time"))
			.Then(time => EqualTo(FlareExpressionToken.LParen).Select(lparen => (time, lparen)))
			.Then(a => DurationTimeValue.Select(t => (a.time, a.lparen, t)))
			.Then(a => EqualTo(FlareExpressionToken.RParen).Select(rparen => (a.time, a.t)))
			.Select(a => new TimeGrouping(a.t));

	/// <summary>
	/// `Try` lets the parser backtrack after consuming `time` when no `(duration)` follows, so an
	/// expression beginning with that identifier can still be parsed. `ci` may come before or after
	/// the label but not in both places. For example, both `x ci as y` and `x as y ci` yield a
	/// case-insensitive grouping labelled `y`.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, Grouping> Grouping =
		Or(
			TimeGrouping.Try().Select(t => (Grouping) t),
				ExpressionValue
					.SelectMany(
						v => OptionalOrDefault(EqualTo(FlareExpressionToken.CI)),
						(v, ci) => (v, ci)
					)
					.SelectMany(
						a => OptionalOrDefault(Label),
						(a, l) => (a, l)
					)
					.SelectMany(
						a => OptionalOrDefault(EqualTo(FlareExpressionToken.CI)
							.Where(_ => !a.a.ci.HasValue)),
						(a, trailingCI) => (Grouping) new ExpressionGrouping(
							a.a.v,
							a.a.ci.HasValue || trailingCI.HasValue,
							a.l
						)
					)
		)
		.Named("grouping");

	/// <summary>
	/// Expects `group by` followed by one or more comma-separated groupings.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, GroupByClause> GroupBy =
		IgnoreThen(
			EqualTo(FlareExpressionToken.Group).Then(_ => EqualTo(FlareExpressionToken.By)),
			Grouping.AtLeastOnceDelimitedBy(EqualTo(FlareExpressionToken.Comma))
		)
		.Select(groupings => new GroupByClause(groupings.ToArray()));

	private static readonly TokenListParser<FlareExpressionToken, OrderingDirection> OrderingDirection =
		Or(
			Value(EqualTo(FlareExpressionToken.Asc), Ast.OrderingDirection.Ascending),
			Value(EqualTo(FlareExpressionToken.Desc), Ast.OrderingDirection.Descending)
		);

	private static readonly TokenListParser<FlareExpressionToken, HavingClause> Having =
		IgnoreThen(EqualTo(FlareExpressionToken.Having), FlareExpressionParser.Expr.Named("having clause predicate"))
			.Select(e => new HavingClause(e));

	/// <summary>
	/// The direction stays null when neither `asc` nor `desc` is written. As with groupings, `ci`
	/// is accepted either before the direction or after it, but not in both places.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, Ordering> Ordering =
		ExpressionValue
			.SelectMany(
				v => OptionalOrDefault(EqualTo(FlareExpressionToken.CI)),
				(v, ci) => (v, ci)
			)
			.SelectMany(
				a => OptionalOrDefault(
					OrderingDirection.Select(
						d => (OrderingDirection?) d
					),
					null
				),
				(a, dir) => new
				{
					a.v,
					a.ci,
					dir
				}
			)
			.SelectMany(
				a => OptionalOrDefault(EqualTo(FlareExpressionToken.CI)
					.Where(_ => !a.ci.HasValue)),
				(a, trailingCI) => new Ordering(
					a.v,
					a.dir,
					a.ci.HasValue || trailingCI.HasValue
				)
			)
			.Named("ordering");

	private static readonly TokenListParser<FlareExpressionToken, OrderByClause> OrderBy =
		IgnoreThen(
			EqualTo(FlareExpressionToken.Order).Then(_ => EqualTo(FlareExpressionToken.By)),
			Ordering.AtLeastOnceDelimitedBy(EqualTo(FlareExpressionToken.Comma))
		)
		.Select(orderings => new OrderByClause(orderings.ToArray()));

	/// <summary>
	/// Only `from stream` is accepted. The result is true when the clause is present, and the
	/// optional form in `Query` yields false when it is absent.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, bool> From =
		IgnoreThen(
			EqualTo(FlareExpressionToken.From),
			EqualTo(FlareExpressionToken.Identifier).Where(s => s.Span.EqualsValueIgnoreCase("stream"))
				.Named("`stream`")
		)
		.Value(true);

	/// <summary>
	/// The number token is parsed as a real value and then as `ulong`. `limit 10` gives 10, while
	/// `limit 2.5` fails with the message shown.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, LimitClause> Limit =
		EqualTo(FlareExpressionToken.Limit)
			.Then(_ => EqualTo(FlareExpressionToken.Number))
			.Apply(FlareExpressionTokenParsers.Real)
			.SelectCatch(r => ulong.Parse(r.ToStringValue()), "limits must be whole integers")
			.Select(n => new LimitClause(n));

	private static readonly TokenListParser<FlareExpressionToken, ForOption> ForRefreshOption =
		Value(EqualToValueIgnoreCase(FlareExpressionToken.Identifier, "refresh"), new ForRefreshOption() as ForOption);

	private static readonly TokenListParser<FlareExpressionToken, ForOption> ForSerialOption =
		Value(EqualToValueIgnoreCase(FlareExpressionToken.Identifier, "serial"), new ForSerialOption() as ForOption);

	/// <summary>
	/// `window(&lt;duration&gt;)` reuses the same duration parser as `time(...)` groupings.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, ForOption> ForWindowOption =
		EqualToValueIgnoreCase(FlareExpressionToken.Identifier, "window")
			.Then(_ => EqualTo(FlareExpressionToken.LParen))
			.Then(a => DurationTimeValue.Select(t => (a, t)))
			.Then(a => EqualTo(FlareExpressionToken.RParen).Select(rparen => (a.a, a.t)))
			.Select(a => new ForWindowOption(a.t) as ForOption);

	private static readonly TokenListParser<FlareExpressionToken, ForOption> ForOption =
		Or(ForRefreshOption, ForWindowOption).Or(ForSerialOption);

	/// <summary>
	/// Requires at least one comma-separated option after `for`.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, ForClause> For =
		IgnoreThen(EqualTo(FlareExpressionToken.For), ForOption.AtLeastOnceDelimitedBy(EqualTo(FlareExpressionToken.Comma)))
		.Select(options => new ForClause(options));

	/// <summary>
	/// Clauses must appear in this order, and every clause except `select` may be omitted; omitted
	/// clauses come through as their default values. With nine elements, the tuple places the
	/// eighth and ninth clauses in `Rest`.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, Query> Query =
		Util.Superpower.Combinators.Sequence(
			Select,
			Into.OptionalOrDefault(),
			From.OptionalOrDefault(),
			Where.OptionalOrDefault(),
			GroupBy.OptionalOrDefault(),
			Having.OptionalOrDefault(),
			OrderBy.OptionalOrDefault(),
			Limit.OptionalOrDefault(),
			For.OptionalOrDefault()
		)
		.Select(clauses => new Query(
			clauses.Item1,
			clauses.Item2,
			clauses.Item3,
			clauses.Item4,
			clauses.Item5,
			clauses.Item6,
			clauses.Item7,
			clauses.Rest.Item1,
			clauses.Rest.Item2
		));

	/// <summary>
	/// `AtEnd` makes any tokens left over after a complete query a parse failure.
	/// </summary>
	private static readonly TokenListParser<FlareExpressionToken, Query> Root
		= Query.AtEnd();
}
