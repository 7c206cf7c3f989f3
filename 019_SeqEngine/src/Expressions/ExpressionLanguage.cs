/*
 * Defines the names of built-in event properties and expression operators as string constants, in
 * public, runtime ("_Seq_" prefix) and intermediate forms. It also defines sets that group
 * operators by role. All operator matching goes through one ordinal, case-insensitive comparer, so
 * "and", "And" and "AND" name the same operator, both in the sets and in IsSameOperator. The
 * helper methods build runtime names from public names by adding the "_Seq_" prefix and a "Scalar"
 * or "Pattern" suffix. They also classify any operator name by that prefix or suffix alone.
 */
using System.Collections.Generic;
using System.Linq;

using Serilog;

using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions
{
	public static class ExpressionLanguage
	{
		/// <summary>
		/// PropArrived and OpArrived hold the same text, so a name alone does not say whether it is
		/// a property or an operator; the caller's context decides.
		/// </summary>
		public const string PropArrived = "Arrived";
		public const string PropData = "Data";
		public const string PropDocument = "Document";
		public const string PropEventType = "EventType";
		public const string PropException = "Exception";
		public const string PropId = "Id";
		public const string PropMessage = "Message";
		public const string PropMessageTemplate = "MessageTemplate";
		public const string PropStructuredMessage = "StructuredMessage";
		public const string PropLevel = "Level";
		public const string PropProperties = "Properties";
		public const string PropTimestamp = "Timestamp";

		public const string PropStart = "Start";
		public const string PropElapsed = "Elapsed";
		public const string PropResource = "Resource";
		public const string PropScope = "Scope";
		public const string PropTraceId = "TraceId";
		public const string PropParentId = "ParentId";
		public const string PropSpanId = "SpanId";
		public const string PropSpanKind = "SpanKind";
		public const string PropSpanLinks = "SpanLinks";

		public const string PropDefinitions = "Definitions";

		public const string OpAdd = "Add";
		public const string OpSubtract = "Subtract";
		public const string OpMultiply = "Multiply";
		public const string OpDivide = "Divide";
		public const string OpModulo = "Modulo";
		public const string OpPower = "Power";
		public const string OpRound = "Round";

		public const string OpAnd = "And";
		public const string OpOr = "Or";
		public const string OpLessThanOrEqual = "LessThanOrEqual";
		public const string OpLessThan = "LessThan";
		public const string OpGreaterThan = "GreaterThan";
		public const string OpGreaterThanOrEqual = "GreaterThanOrEqual";

		public const string OpEqual = "Equal";
		/// <summary>
		/// Matches the naming rule of ToRuntimeScalar: "_Seq_" + "Equal" + "Scalar" gives
		/// "_Seq_EqualScalar".
		/// </summary>
		public const string RuntimeOpEqualScalar = "_Seq_EqualScalar";
		/// <summary>
		/// Matches ToRuntimePattern(OpEqual), so IsPattern and IsInternal are both true for this
		/// name.
		/// </summary>
		public const string RuntimeOpEqualPattern = "_Seq_EqualPattern";
		public const string OpNotEqual = "NotEqual";
		public const string RuntimeOpNotEqualScalar = "_Seq_NotEqualScalar";
		public const string RuntimeOpNotEqualPattern = "_Seq_NotEqualPattern";
		public const string OpNegate = "Negate";
		public const string OpNot = "Not";

		public const string OpContains = "Contains";
		public const string RuntimeOpContainsPattern = "_Seq_ContainsPattern";
		public const string OpIndexOf = "IndexOf";
		public const string RuntimeOpIndexOfPattern = "_Seq_IndexOfPattern";
		public const string OpLastIndexOf = "LastIndexOf";
		public const string RuntimeOpLastIndexOfPattern = "_Seq_LastIndexOfPattern";
		public const string OpLength = "Length";
		public const string OpStartsWith = "StartsWith";
		public const string RuntimeOpStartsWithPattern = "_Seq_StartsWithPattern";
		/// <summary>
		/// Replace has only a pattern form here, with no scalar constant alongside it.
		/// </summary>
		public const string RuntimeOpReplacePattern = "_Seq_ReplacePattern";
		public const string OpEndsWith = "EndsWith";
		public const string RuntimeOpEndsWithPattern = "_Seq_EndsWithPattern";
		public const string OpHas = "Has";

		public const string OpArrived = "Arrived";
		public const string OpDateTime = "DateTime";
		public const string OpTimeSpan = "TimeSpan";
		public const string OpTimeOfDay = "TimeOfDay";

		public const string OpElementAt = "ElementAt";
		public const string OpSome = "Some";
		public const string OpEvery = "Every";
		public const string OpFilterMap = "FilterMap";
		public const string OpTypeOf = "TypeOf";

		public const string OpTotalMilliseconds = "TotalMilliseconds";

		public const string RuntimeOpIsNull = "_Seq_IsNull";
		public const string RuntimeOpIsNotNull = "_Seq_IsNotNull";
		public const string OpToIsoString = "ToIsoString";
		public const string OpToTimeString = "ToTimeString";
		public const string OpToHexString = "ToHexString";
		public const string OpCoalesce = "Coalesce";
		public const string OpToNumber = "ToNumber";

		/// <summary>
		/// Intermediate names share the "_Seq_" prefix, so IsInternal returns true for them just as
		/// for runtime names.
		/// </summary>
		public const string IntermediateOpSqlLike = "_Seq_Like";
		public const string IntermediateOpSqlNotLike = "_Seq_NotLike";
		public const string IntermediateOpSqlIn = "_Seq_In";
		public const string IntermediateOpSqlNotIn = "_Seq_NotIn";
		public const string RuntimeOpStrictNot =           "_Seq_StrictNot";

		public const string OpSubstring = "Substring";
		public const string OpReplace = "Replace";

		public const string OpToEventType = "ToEventType";
		public const string OpNow = "Now";
		public const string OpConcat = "Concat";
		public const string OpToLower = "ToLower";
		public const string OpToUpper = "ToUpper";
		public const string OpToJson = "ToJson";
		public const string OpFromJson = "FromJson";

		public const string OpKeys = "Keys";
		public const string OpValues = "Values";
		public const string OpEntries = "Entries";

		public const string IntermediateOpIfThenElse = "_Seq_IfThenElse";

		public const string OpDatePart = "DatePart";
		public const string OpOffsetIn = "OffsetIn";
		public const string RuntimeOpStrictTypeOf = "_Seq_StrictTypeOf";
		public const string RuntimeOpUndefined = "_Seq_Undefined";

		public const string RuntimeOpIntervalFloor = "_Seq_IntervalFloor";
		public const string OpBucket = "Bucket";
		/// <summary>
		/// Declared static readonly rather than const, so callers read the value at run time
		/// instead of compiling a copy of it into their own code.
		/// </summary>
		public static readonly decimal BucketErrorDefault = 0.01m; // 1%

		/// <summary>
		/// These end in "IgnoreCase", so IsCaseInsensitive is true for them, but they lack the
		/// "_Seq_" prefix, so IsInternal is false.
		/// </summary>
		public const string OpIndexOfIgnoreCase = "IndexOfIgnoreCase";
		public const string OpLastIndexOfIgnoreCase = "LastIndexOfIgnoreCase";
		public const string RuntimeOpDefinitionName = "_Seq_DefinitionName";
		public const string RuntimeOpDefinitionDescription = "_Seq_DefinitionDescription";

		/// <summary>
		/// Used by every set below and by IsSameOperator; changing it changes how operator names
		/// match everywhere.
		/// </summary>
		public static System.StringComparer OperatorComparer { get; } = System.StringComparer.OrdinalIgnoreCase;

		public static readonly HashSet<string> LogicalOperators = new HashSet<string>(OperatorComparer)
		{
			OpAnd,
			OpOr,
			OpNot
		};
		/// <summary>
		/// Lookups ignore case, but runtime forms are not listed: "_Seq_EqualScalar" is not a
		/// member even though "Equal" is.
		/// </summary>
		public static readonly HashSet<string> WildcardableComparisons = new HashSet<string>(OperatorComparer)
		{
			OpHas,
			OpContains,
			OpStartsWith,
			OpEndsWith,
			OpNotEqual,
			OpEqual,
			OpLessThan,
			OpLessThanOrEqual,
			OpGreaterThan,
			OpGreaterThanOrEqual,
			IntermediateOpSqlLike,
			IntermediateOpSqlNotLike,
			IntermediateOpSqlIn,
			IntermediateOpSqlNotIn,
			RuntimeOpIsNull,
			RuntimeOpIsNotNull,
			OpSome,
			OpEvery
		};

		/// <summary>
		/// Built from the two sets above when the class is initialised. Static field initialisers
		/// run in textual order, so this field must stay below LogicalOperators and
		/// WildcardableComparisons; otherwise Concat would receive null and throw.
		/// </summary>
		public static readonly HashSet<string> UserSyntaxRootOperators = new HashSet<string>(
			Enumerable.Concat(LogicalOperators, WildcardableComparisons),
			OperatorComparer)
		{
			IntermediateOpIfThenElse,
		};

		[System.Obsolete]
		public const string IntrinsicOpEqualIgnoreCase = "_Seq_EqualIgnoreCase";
		[System.Obsolete]
		public const string IntrinsicOpNotEqualIgnoreCase = "_Seq_NotEqualIgnoreCase";
		[System.Obsolete]
		public const string IntrinsicOpContainsIgnoreCase = "_Seq_ContainsIgnoreCase";
		[System.Obsolete]
		public const string IntrinsicOpIndexOfIgnoreCase = "_Seq_IndexOfIgnoreCase";
		[System.Obsolete]
		public const string IntrinsicOpLastIndexOfIgnoreCase = "_Seq_LastIndexOfIgnoreCase";
		[System.Obsolete]
		public const string IntrinsicOpStartsWithIgnoreCase = "_Seq_StartsWithIgnoreCase";
		[System.Obsolete]
		public const string IntrinsicOpEndsWithIgnoreCase = "_Seq_EndsWithIgnoreCase";
		[System.Obsolete]
		public const string IntrinsicOpElementAtIgnoreCase = "_Seq_ElementAtIgnoreCase";
		[System.Obsolete]
		public const string IntrinsicOpSqlInIgnoreCase = "_Seq_InIgnoreCase";

		/// <summary>
		/// Rejects a null on either side with ArgumentNullException, whereas the comparer on its
		/// own would treat two nulls as equal. Example: "equal".IsSameOperator("Equal") is true.
		/// </summary>
		public static bool IsSameOperator(this string op1, string op2)
		{
			if (op1 == null)
			{
				throw new System.ArgumentNullException(nameof(op1));
			}
			if (op2 == null)
			{
				throw new System.ArgumentNullException(nameof(op2));
			}
			return OperatorComparer.Equals(op1, op2);
		}

		/// <summary>
		/// Example: "Contains" gives "_Seq_ContainsPattern", the same text as
		/// RuntimeOpContainsPattern. The input is not checked against any known operator.
		/// </summary>
		public static string ToRuntimePattern(string publicOperatorName)
		{
			return "_Seq_" + publicOperatorName + "Pattern";
		}

		/// <summary>
		/// Example: "NotEqual" gives "_Seq_NotEqualScalar", the same text as
		/// RuntimeOpNotEqualScalar.
		/// </summary>
		public static string ToRuntimeScalar(string publicOperatorName)
		{
			return "_Seq_" + publicOperatorName + "Scalar";
		}

		/// <summary>
		/// The name is whatever the wildcard value's ToString returns, with no prefix or suffix
		/// added.
		/// </summary>
		public static string ToRuntimeWildcardOperator(SeqExpressionWildcard wildcard)
		{
			return wildcard.ToString();
		}

		/// <summary>
		/// A suffix test that ignores case, so "_Seq_EqualIgnoreCase" and "IndexOfIgnoreCase" both
		/// return true; op must not be null.
		/// </summary>
		public static bool IsCaseInsensitive(string op)
		{
			return op.EndsWith("IgnoreCase", System.StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Example: "_Seq_EqualPattern" returns true, while "_Seq_EqualScalar" returns false.
		/// </summary>
		public static bool IsPattern(string op)
		{
			return op.EndsWith("Pattern", System.StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True for every runtime and intermediate name defined above, and false for public names
		/// such as "Equal".
		/// </summary>
		public static bool IsInternal(string op)
		{
			return op.StartsWith("_Seq_", System.StringComparison.OrdinalIgnoreCase);
		}
	}
}
