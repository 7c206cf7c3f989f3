/*
 * Describes one GROUP BY key: the expression grouped on, an optional label, the key as first
 * written, and flags for case-insensitive grouping and silence, where silence defaults to false.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Planner;

using System.Diagnostics.CodeAnalysis;
using Expressions.Analysis;

// 
// SELECT count(*) FROM x GROUP BY [key AS Key], ...
//                            ^^^^^^^^^^^^^^^

class GroupingInstruction : IAliasDefinition
{
	public SeqExpression Key { get; }
	public string? Label { get; }
	public SeqExpression OriginalKey { get; }
	public bool IsSilent { get; }
	public bool IgnoreCase { get; }
	
	public GroupingInstruction(SeqExpression key, bool ignoreCase, string? label, SeqExpression originalKey, bool isSilent = false)
	{
		Key = key;
		IgnoreCase = ignoreCase;
		Label = label;
		OriginalKey = originalKey;
		IsSilent = isSilent;
	}

	public string Description() => Label ?? ColumnLabel.GetDefaultDescription(OriginalKey);

	/// <summary>
	/// Yields the explicit label, or else a default label when OriginalKey is an acceptable
	/// property reference, and pairs it with Key. Without either, it returns false and both outputs
	/// are null.
	/// </summary>
	public bool TryGetAlias([NotNullWhen(true)] out string? alias, [NotNullWhen(true)] out SeqExpression? expression)
	{
		alias = Label ?? ColumnLabel.TryGetDefaultLabel(OriginalKey);
		if (alias is null)
		{
			expression = null;
			return false;
		}

		expression = Key;
		return true;
	}
}
