using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Seq.Engine.Expressions.RegularExpressions;

/// <summary>
/// Performs validation of regular expressions used in matching operations.
/// </summary>
internal class SeqExpressionRegexChecker : SeqExpressionSearch<string>
{
	/// <summary>
	/// Search for issues with regular expressions in an expression tree.
	/// </summary>
	/// <param name="expression">An expression to analyze.</param>
	/// <returns>Any information gleaned from the analysis.</returns>
	public static string[] Check(SeqExpression expression)
	{
		var searcher = new SeqExpressionRegexChecker();
		return searcher.Search(expression).ToArray();
	}

	/// <summary>
	/// Only regular-expression text matches are checked. Every other node yields no problems.
	/// </summary>
	protected override IEnumerable<string> SearchOne(SeqExpression expression)
	{
		if (expression is not SeqTextExpression
			{
				Matching: SeqTextMatching.RegularExpression or SeqTextMatching.RegularExpressionInsensitive
			} texp)
		{
			return Array.Empty<string>();
		}

		var problems = new List<string>();
		if (texp.Text == "")
		{
			problems.Add("Empty regular expression.");
		}
		else
		{
			try
			{
				// With ExplicitCapture, unnamed groups do not capture, so any non-numeric group
				// name comes from a named capture. Group "0" always exists and is numeric.
				var regex = new Regex(texp.Text, RegexOptions.ExplicitCapture);

				var namedGroups = regex.GetGroupNames().Where(n =>
					!Int32.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out _));

				if (namedGroups.Any())
				{
					// Only the first named group is reported.
					problems.Add("Regular expression named captures are not supported (group name `" +
								namedGroups.First() + "`).");
				}
			}
			catch (ArgumentException ex)
			{
				// The Regex constructor raises ArgumentException for a malformed pattern, and its
				// message becomes part of the problem text.
				problems.Add("Malformed regular expression, " + ex.Message);
			}
		}

		return problems;
	}
}
