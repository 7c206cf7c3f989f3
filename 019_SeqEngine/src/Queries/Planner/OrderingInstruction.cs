/*
 * Value type describing one ORDER BY key with case and direction flags. The constructor rejects a
 * null key, but a default instance still has a null Key.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Planner;

// 
// SELECT ... ORDER BY [key ASC], ...
//                    ^^^^^^^^^^

struct OrderingInstruction
{
	public SeqExpression Key { get; }
	public bool IgnoreCase { get; }
	public bool IsDescending { get; }

	public OrderingInstruction(SeqExpression key, bool ignoreCase, bool isDescending)
	{
		Key = key ?? throw new ArgumentNullException(nameof(key));
		IgnoreCase = ignoreCase;
		IsDescending = isDescending;
	}
}
