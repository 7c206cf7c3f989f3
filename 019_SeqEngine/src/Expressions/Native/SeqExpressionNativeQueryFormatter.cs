/*
 * Turns an expression tree into the text of a native query language. FormatAsNativeQueryExpression
 * runs a fixed chain of rewriters, then walks the result with a new formatter instance whose
 * Transform overloads append text to a UTF-8 memory buffer that ToString decodes. Each call
 * expression is looked up by operator name in one of two tables, chosen by its ignore-case flag;
 * the entry gives the arity and how to emit it as a prefix, infix, named call, accessor or
 * template macro. Macro templates, lambdas and let blocks draw native parameter names $p0, $p1 and
 * so on from one counter per formatter. Built-in properties are mapped through a static table that
 * EnableLegacyEventSchemaCompatibility can change.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Util;

namespace Seq.Engine.Expressions.Native;

class SeqExpressionNativeQueryFormatter : SeqExpressionTransformer<bool>
{
    /// <summary>
    /// IsValidIdentifier rejects these words, so a property or key spelled like one is written in
    /// quoted, bracketed form instead of bare; the set uses the default ordinal comparer, so "AND"
    /// is not treated as a keyword.
    /// </summary>
    static readonly HashSet<string> NqlKeywords = ["analyze", "and", "as", "asc", "by", "delete", "desc", "distinct", "else", "exec", "explain", "false", "for", "from", "group",
        "having", "if", "in", "lateral", "let", "like", "limit", "not", "null", "or", "order", "select", "then", "true", "where"];

    /// <summary>
    /// Target means different things per CallType: an operator token for Prefix and Infix, a
    /// function name for Named, nothing for Accessor, and a template for Macro, where $0 to $9
    /// insert operands, $p inserts a fresh parameter and $$ emits one '$'. For example
    /// _Seq_IsNull(x) becomes "coalesce(x = null, true)".
    /// </summary>
    static readonly Dictionary<string, OperatorInfo> CaseIndependentOperators =
        new (ExpressionLanguage.OperatorComparer)
        {
            ["ElementAt"] = new OperatorInfo(2, null, CallType.Accessor),
            ["And"] = new OperatorInfo(2, "and", CallType.Infix),
            ["Or"] = new OperatorInfo(2, "or", CallType.Infix),
            ["Not"] = new OperatorInfo(1, "not", CallType.Prefix),
            ["Equal"] = new OperatorInfo(2, "=", CallType.Infix),
            ["NotEqual"] = new OperatorInfo(2, "<>", CallType.Infix),
            ["_Seq_EqualScalar"] = new OperatorInfo(2, "=", CallType.Infix),
            ["_Seq_NotEqualScalar"] = new OperatorInfo(2, "<>", CallType.Infix),
            ["LessThanOrEqual"] = new OperatorInfo(2, "<=", CallType.Infix),
            ["LessThan"] = new OperatorInfo(2, "<", CallType.Infix),
            ["GreaterThanOrEqual"] = new OperatorInfo(2, ">=", CallType.Infix),
            ["GreaterThan"] = new OperatorInfo(2, ">", CallType.Infix),
            ["Add"] = new OperatorInfo(2, "+", CallType.Infix),
            ["Subtract"] = new OperatorInfo(2, "-", CallType.Infix),
            ["Multiply"] = new OperatorInfo(2, "*", CallType.Infix),
            ["Divide"] = new OperatorInfo(2, "/", CallType.Infix),
            ["Power"] = new OperatorInfo(2, "^", CallType.Infix),
            ["Modulo"] = new OperatorInfo(2, "%", CallType.Infix),
            ["Negate"] = new OperatorInfo(1, "-", CallType.Prefix),
            ["IndexOf"] = new OperatorInfo(2, "let {$p:$0} in coalesce(indexof($p,$1),if isdefined($p) and $p <> null then -1 else undefined())", CallType.Macro),
            ["IndexOfIgnoreCase"] = new OperatorInfo(2, "let {$p:$0} in coalesce(indexof_ci($p,$1),if isdefined($p) and $p <> null then -1 else undefined())", CallType.Macro),
            ["LastIndexOf"] = new OperatorInfo(2, "let {$p:$0} in coalesce(lastindexof($p,$1),if isdefined($p) and $p <> null then -1 else undefined())", CallType.Macro),
            ["LastIndexOfIgnoreCase"] = new OperatorInfo(2, "let {$p:$0} in coalesce(lastindexof_ci($p,$1),if isdefined($p) and $p <> null then -1 else undefined())", CallType.Macro),
            ["Has"] = new OperatorInfo(1, "isdefined", CallType.Named),
            ["Now"] = new OperatorInfo(0, "now", CallType.Named),
            ["Arrived"] = new OperatorInfo(1, "seq_arrived", CallType.Named),
            ["Coalesce"] = new OperatorInfo(2, "coalesce", CallType.Named),
            ["TimeOfDay"] = new OperatorInfo(2, "seq_timeofday", CallType.Named),
            ["Round"] = new OperatorInfo(2, "round", CallType.Named),
            ["ToEventType"] = new OperatorInfo(1, "seq_toeventtype", CallType.Named),
            ["ToHexString"] = new OperatorInfo(1, "seq_tohexstring", CallType.Named),
            ["ToNumber"] = new OperatorInfo(1, "seq_tonumber", CallType.Named),
            ["ToIsoString"] = new OperatorInfo(2, "seq_toisostring", CallType.Named),
            ["_Seq_ContainsPattern"] = new OperatorInfo(2, "match", CallType.Named),
            ["_Seq_StartsWithPattern"] = new OperatorInfo(2, "match", CallType.Named, ops => RewritePattern(1, "^$rx", ops)),
            ["_Seq_EndsWithPattern"] = new OperatorInfo(2, "match", CallType.Named, ops => RewritePattern(1, "$rx$", ops)),
            ["_Seq_ReplacePattern"] = new OperatorInfo(3, "replacematch", CallType.Named, ops => RewritePattern(1, "$rx", ops)),
            ["_Seq_EqualPattern"] = new OperatorInfo(2, "match", CallType.Named),
            ["_Seq_NotEqualPattern"] = new OperatorInfo(2, "not match", CallType.Named),
            ["_Seq_IndexOfPattern"] = new OperatorInfo(2, "let {$p:$0} in coalesce(indexofmatch($p,$1),if isdefined($p) and $p <> null then -1 else undefined())", CallType.Macro),
            ["_Seq_LastIndexOfPattern"] = new OperatorInfo(2, "let {$p:$0} in coalesce(lastindexofmatch($p,$1),if isdefined($p) and $p <> null then -1 else undefined())", CallType.Macro),
            ["_Seq_IsNull"] = new OperatorInfo(1, "coalesce($0 = null, true)", CallType.Macro),
            ["_Seq_IsNotNull"] = new OperatorInfo(1, "coalesce($0 <> null, false)", CallType.Macro),
            ["Keys"] = new OperatorInfo(1, "names", CallType.Named),
            ["Values"] = new OperatorInfo(1, "values", CallType.Named),
            ["Entries"] = new OperatorInfo(1, "entries", CallType.Named),
            ["ToUpper"] = new OperatorInfo(1, "toupper", CallType.Named),
            ["ToLower"] = new OperatorInfo(1, "tolower", CallType.Named),
            ["ToJson"] = new OperatorInfo(1, "tojson", CallType.Named),
            ["FromJson"] = new OperatorInfo(1, "fromjson", CallType.Named),
            ["Concat"] = new OperatorInfo(2, "concat", CallType.Named),
            ["StartsWith"] = new OperatorInfo(2, "startswith", CallType.Named),
            ["Substring"] = new OperatorInfo(3, "substring", CallType.Named),
            ["Replace"] = new OperatorInfo(3, "replace", CallType.Named),
            ["Length"] = new OperatorInfo(1, "length", CallType.Named),
            ["TimeSpan"] = new OperatorInfo(1, "seq_timespan", CallType.Named),
            ["ToTimeString"] = new OperatorInfo(1, "seq_totimestring", CallType.Named),
            ["DateTime"] = new OperatorInfo(1, "seq_datetime", CallType.Named),
            ["TotalMilliseconds"] = new OperatorInfo(1, "seq_totalmilliseconds", CallType.Named),
            ["_Seq_StrictNot"] = new OperatorInfo(1, "$0 = false", CallType.Macro),
            ["Some"] = new OperatorInfo(2, "some", CallType.Named, ops => CheckIteratorArity("Some", 1, ops)),
            ["Every"] = new OperatorInfo(2, "every", CallType.Named, ops => CheckIteratorArity("Every", 1, ops)),
            ["FilterMap"] = new OperatorInfo(2, "filter_map", CallType.Named, ops => CheckIteratorArity("FilterMap", 1, ops)),
            ["Contains"] = new OperatorInfo(2, "contains", CallType.Named),
            ["EndsWith"] = new OperatorInfo(2, "endswith", CallType.Named),
            // `coalesce(..., 'undefined')` - attribute might be present and `null`.
            //
            // `typeof` should return `undefined` in these cases.
            ["TypeOf"] = new OperatorInfo(1, "let {$p:$0} in coalesce($p['$$type'],coalesce($p['$$typeTag'],coalesce($p['_typeTag'],coalesce(typeof($p),'undefined'))))", CallType.Macro, atomicMacro: true),
            ["_Seq_StrictTypeOf"] = new OperatorInfo(1, "typeof", CallType.Named),
            ["_Seq_In"] = new OperatorInfo(2, "some($1,|$p|$p = $0)", CallType.Macro, atomicMacro: true),
            ["_Seq_IfThenElse"] = new OperatorInfo(3, "if $0 then $1 else $2", CallType.Macro),
            ["DatePart"] = new OperatorInfo(3, "seq_datepart($0,tolower($1),$2)", CallType.Macro, atomicMacro: true),
            ["OffsetIn"] = new OperatorInfo(2, "seq_offsetin", CallType.Named),
            ["_Seq_Undefined"] = new OperatorInfo(0, "undefined", CallType.Named),
            ["_Seq_IntervalFloor"] = new OperatorInfo(3, "interval", CallType.Named),
            ["Bucket"] = new OperatorInfo(2, "bucket", CallType.Named),
            ["_Seq_DefinitionName"] = new OperatorInfo(0, "$$name", CallType.Macro, atomicMacro: true),
            ["_Seq_DefinitionDescription"] = new OperatorInfo(0, "$$description", CallType.Macro, atomicMacro: true),
            ["sum"] = new OperatorInfo(1, "sum", CallType.Named),
            ["count"] = new OperatorInfo(1, "count(let {e: $0} in if e <> null and e <> false then e else undefined())", CallType.CountMacro, atomicMacro: true),
            ["min"] = new OperatorInfo(1, "min", CallType.Named),
            ["max"] = new OperatorInfo(1, "max", CallType.Named),
            ["mean"] = new OperatorInfo(1, "mean", CallType.Named),
            ["percentile"] = new OperatorInfo(3, "percentile(bucket($0, $2), $1)", CallType.Macro),
            ["phist"] = new OperatorInfo(3, "percentile($0, $2, $1)", CallType.Macro),
            ["first"] = new OperatorInfo(1, "first(coalesce($0, null))", CallType.Macro),
            ["last"] = new OperatorInfo(1, "last(coalesce($0, null))", CallType.Macro),
            ["bottom"] = new OperatorInfo(2, "bottom", CallType.Named),
            ["top"] = new OperatorInfo(2, "top", CallType.Named),
            ["any"] = new OperatorInfo(1, "any", CallType.Named),
            ["all"] = new OperatorInfo(1, "all", CallType.Named),
            ["count_distinct"] = new OperatorInfo(1, "seq_count_distinct(coalesce($0, null))", CallType.Macro),
            ["unnest"] = new OperatorInfo(1, "unnest", CallType.Named),
        };

    /// <summary>
    /// Used only when a call carries the ci modifier, and there is no fallback to the table above,
    /// so any operator missing here is reported as not accepting ci.
    /// </summary>
    static readonly Dictionary<string, OperatorInfo> CaseInsensitiveOperators =
        new (ExpressionLanguage.OperatorComparer)
        {
            ["ElementAt"] = new OperatorInfo(2, "member_ci", CallType.Named),
            ["IndexOf"] = new OperatorInfo(2, "let {$p:$0} in coalesce(indexof_ci($p,$1),if isdefined($p) and $p <> null then -1 else undefined())", CallType.Macro),
            ["LastIndexOf"] = new OperatorInfo(2, "let {$p:$0} in coalesce(lastindexof_ci($p,$1),if isdefined($p) and $p <> null then -1 else undefined())", CallType.Macro),
            ["Contains"] = new OperatorInfo(2, "contains_ci", CallType.Named),
            ["StartsWith"] = new OperatorInfo(2, "startswith_ci", CallType.Named),
            ["EndsWith"] = new OperatorInfo(2, "endswith_ci", CallType.Named),
            ["Replace"] = new OperatorInfo(3, "replace_ci", CallType.Named),
            ["Equal"] = new OperatorInfo(2, "eq_ci", CallType.Named),
            ["NotEqual"] = new OperatorInfo(2, "ne_ci", CallType.Named),
            ["_Seq_In"] = new OperatorInfo(2, "some($1,|$p|eq_ci($p,$0))", CallType.Macro, atomicMacro: true),
            ["count_distinct"] = new OperatorInfo(1, "count_distinct(coalesce(tolower($0), null))", CallType.Macro),
        };

    /// <summary>
    /// One table entry: the exact operand count required, the emit target, an optional operand
    /// rewriter run before emitting, and whether a macro's expansion can sit inside another
    /// expression without parentheses.
    /// </summary>
    readonly struct OperatorInfo(
        int operandCount,
        string target,
        CallType targetCallType,
        Func<SeqExpression[], SeqExpression[]>? rewriteOperands = null,
        bool atomicMacro = false)
    {
        readonly bool _atomicMacro = atomicMacro;

        public int OperandCount => operandCount;
        public string Target => target;
        public CallType TargetCallType => targetCallType;
        /// <summary>
        /// Without a rewriter the operand array passes through unchanged.
        /// </summary>
        public Func<SeqExpression[], SeqExpression[]> RewriteOperands => rewriteOperands ?? (o => o);

        /// <summary>
        /// Read by Parenthesize when this call is an operand of another: infix calls and non-atomic
        /// macros get wrapped, while prefix, named, accessor, count-macro and atomic-macro calls
        /// are written bare. For example Multiply(Add(a,b),c) gives "(a + b) * c".
        /// </summary>
        public bool MustGroup => TargetCallType == CallType.Infix || (TargetCallType == CallType.Macro && !_atomicMacro);
    }

    /// <summary>
    /// CountMacro expands like Macro, except that a single every-wildcard operand is written as
    /// count(*).
    /// </summary>
    enum CallType
    {
        Prefix,
        Infix,
        Named,
        Macro,
        Accessor,
        CountMacro
    }

    /// <summary>
    /// Source of the number in each $pN name; it is never reset, so names stay unique within one
    /// output string.
    /// </summary>
    int _nextParameter = 0;

    /// <summary>
    /// Gives the same parameter expression the same $pN name wherever it is bound or referenced.
    /// </summary>
    readonly Dictionary<SeqParameterExpression, string> _parameterMappings = [];
    /// <summary>
    /// Holds the output bytes; ToString and AsUtf8Bytes read straight from this stream.
    /// </summary>
    readonly MemoryStream _buffer;
    /// <summary>
    /// Created with UTF8Encoding(false), so no byte-order mark goes into the buffer and the decoded
    /// string starts with the query text itself.
    /// </summary>
    readonly TextWriter _bufferWriter;

    /// <summary>
    /// Private: instances are made only by the static Format methods, one per call, so parameter
    /// numbering starts again at $p0 for each formatted string.
    /// </summary>
    SeqExpressionNativeQueryFormatter()
    {
        _buffer = new MemoryStream();
        _bufferWriter = new StreamWriter(_buffer, new UTF8Encoding(false));
        _nextParameter = 0;
    }

    /// <summary>
    /// The chain order is fixed; text and wildcard expressions must be rewritten away before
    /// formatting, because their Transform overloads throw. The attribute promises a non-null
    /// string whenever the input is non-null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(seqExpression))]
    public static string? FormatAsNativeQueryExpression(SeqExpression? seqExpression)
    {
        var result = seqExpression;
        result = SeqExpressionVariadicCallRewriter.Rewrite(result);
        result = SeqExpressionNotInRewriter.Rewrite(result);
        result = SeqExpressionToEventTypeEvaluator.Rewrite(result);
        result = SeqExpressionPropertiesObjectAccessors.Rewrite(result);
        result = SeqExpressionWildcardComprehension.Rewrite(result);
        result = SeqExpressionSqlLikeTransformer.Rewrite(result);
        result = SeqExpressionTextExpressionArgumentTransformer.Rewrite(result);
        var formatter = new SeqExpressionNativeQueryFormatter();
        formatter.Transform(result);
        return formatter.ToString();
    }

    /// <summary>
    /// Quotes a raw string as a literal, doubling single quotes, so it's becomes 'it''s'.
    /// </summary>
    public static string FormatConstantString(string str)
    {
        var formatter = new SeqExpressionNativeQueryFormatter();
        formatter.AppendLiteralString(str);
        return formatter.ToString();
    }

    /// <summary>
    /// Formats one constant with the same rules used for constants inside expressions.
    /// </summary>
    public static string FormatConstantValue(object? value)
    {
        var formatter = new SeqExpressionNativeQueryFormatter();
        formatter.AppendConstantValue(value);
        return formatter.ToString();
    }

    /// <summary>
    /// Formats a sequence as a bracketed, comma-separated list of constants, such as [1,'a',null].
    /// </summary>
    public static string FormatConstantArray(IEnumerable<object?> arr)
    {
        var formatter = new SeqExpressionNativeQueryFormatter();
        formatter.AppendConstantArray(arr);
        return formatter.ToString();
    }

    /// <summary>
    /// Every write is flushed at once, so the underlying stream always holds the whole output so
    /// far.
    /// </summary>
    void Append(char c)
    {
        _bufferWriter.Write(c);
        _bufferWriter.Flush();
    }

    void Append(string s)
    {
        _bufferWriter.Write(s);
        _bufferWriter.Flush();
    }

    /// <summary>
    /// Steps run in this order: table lookup with diagnostics, an exact arity check, the operand
    /// rewrite, flattening of And/Or chains, then emitting by call type.
    /// </summary>
    protected override bool Transform(SeqCallExpression lx)
    {
        if (!TryGetOperatorInfo(lx, out var info))
        {
            // A failed ci lookup is retried without ci to tell "does not accept ci" apart from
            // "unknown name": Add with ci reports the `+` operator, and Substring with ci reports
            // the function.
            if (lx.IgnoreCase && TryGetOperatorInfo(new SeqCallExpression(false, lx.OperatorName, lx.Operands), out var noIgnoreCaseInfo))
            {
                if (noIgnoreCaseInfo.TargetCallType == CallType.Infix && noIgnoreCaseInfo.Target != null)
                    throw new SeqSyntaxErrorException("The `" + noIgnoreCaseInfo.Target + "` operator does not accept the `ci` modifier.");

                throw new SeqSyntaxErrorException("The `" + lx.OperatorName + "` function does not accept the `ci` modifier.");
            }

            throw new SeqSyntaxErrorException("The function name `" + lx.OperatorName + "` was not recognized; to search for text instead, enclose the filter in \"double quotes\".");
        }

        // Arity must match exactly, so Round with one argument is an error here even though the
        // name is known.
        if (lx.Operands.Length != info.OperandCount)
            throw new SeqSyntaxErrorException($"The function `{lx.OperatorName}` requires {info.OperandCount} {Language.Pluralize("argument", info.OperandCount)}, but {lx.Operands.Length} {Language.Was(lx.Operands.Length)} provided; to search for text instead, enclose the filter in \"double quotes\".");

        // Can throw, as CheckIteratorArity does, or swap a regex constant for a string, as
        // RewritePattern does.
        var operands = info.RewriteOperands(lx.Operands);

        // Case-sensitive And/Or chains are written flat; ci And/Or never reach here, since the ci
        // table has no entry for them.
        if ((ExpressionLanguage.IsSameOperator(lx.OperatorName, "And") ||
            ExpressionLanguage.IsSameOperator(lx.OperatorName, "Or")) &&
            lx.Operands.Length == 2 && !lx.IgnoreCase)
        {
            TransformCommutativeInfixCS(lx.OperatorName, lx.Operands[0], lx.Operands[1], info);
            return true;
        }

        switch (info.TargetCallType)
        {
            // The operand goes through Parenthesize, so Negate(Add(a,b)) gives "- (a + b)", and
            // Not of a property gives "not x".
            case CallType.Prefix:
                Append(info.Target!);
                Append(' ');
                Parenthesize(operands[0]);
                return true;

            // Both sides are grouped as needed, so Equal(Add(a,b),c) gives "(a + b) = c", while a
            // named call on either side stays bare.
            case CallType.Infix:
                Parenthesize(operands[0]);
                Append(' ');
                Append(info.Target!);
                Append(' ');
                Parenthesize(operands[1]);
                return true;

            // Operands are written without Parenthesize because the commas and the call
            // parentheses already delimit them; Length(x) gives "length(x)".
            case CallType.Named:
                Append(info.Target!);
                Append('(');
                var sep = "";
                foreach (var operand in operands)
                {
                    Append(sep);
                    sep = ",";
                    Transform(operand);
                }

                Append(')');
                return true;

            // A constant string key that is a valid identifier uses dot access, so
            // ElementAt(x,'name') gives "x.name"; a key such as 'first name' or 'and' falls
            // through to "x['first name']".
            case CallType.Accessor:
                if (operands is [_, SeqConstantExpression { ConstantValue: string s }] && IsValidIdentifier(s))
                {
                    Parenthesize(operands[0]);
                    Append('.');
                    Append(s);
                    return true;
                }

                Parenthesize(operands[0]);
                Append('[');
                Parenthesize(operands[1]);
                Append(']');
                return true;

            // count has arity 1, so Single() always finds exactly the one operand.
            case CallType.Macro or CallType.CountMacro:
                if (info.TargetCallType == CallType.CountMacro &&
                    operands.Single() is SeqWildcardExpression { Wildcard: SeqExpressionWildcard.Every })
                {
                    Append("count(*)");
                    return true;
                }
                
                // Macros work by defining named parameters and substituting references to them.
                string? macroParameter = null;
                // The template is scanned one character at a time, and each '$' consumes the next
                // character as its code. IndexOf(x,'a') in a new formatter gives "let {$p0:x} in
                // coalesce(indexof($p0,'a'),if isdefined($p0) and $p0 <> null then -1 else
                // undefined())".
                for (var i = 0; i < info.Target!.Length; ++i)
                {
                    var ch = info.Target[i];
                    if (ch == '$')
                    {
                        ++i;
                        ch = info.Target[i];
                        // "$$" emits a single '$', which is how TypeOf writes '$type' and
                        // _Seq_DefinitionName writes $name.
                        if (ch == '$')
                        {
                            Append('$');
                        }
                        else if (ch == 'p')
                        {
                            // Native parameter reference.
                            if (macroParameter == null)
                                macroParameter = AllocateParameter();

                            Append(macroParameter);
                        }
                        else
                        {
                            // Only one digit is read, so templates can refer to operands 0 to 9;
                            // any other character after '$' makes int.Parse throw. Operands are
                            // inserted through Parenthesize, so infix operands arrive wrapped.
                            var argRef = int.Parse(ch.ToString(), CultureInfo.InvariantCulture);
                            Parenthesize(operands[argRef]);
                        }
                    }
                    else
                    {
                        Append(ch);
                    }
                }

                return true;
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Walks nested calls of the same operator that have exactly two operands and no ci, and emits
    /// their leaves in left-to-right order joined by the operator. And(And(a,b),c) gives "a and b
    /// and c", while And(Or(a,b),c) keeps the grouping as "(a or b) and c".
    /// </summary>
    void TransformCommutativeInfixCS(string operatorName, SeqExpression lhs, SeqExpression rhs, OperatorInfo info)
    {
        var toProcess = new Stack<SeqExpression>();
        toProcess.Push(rhs);
        toProcess.Push(lhs);

        // Leaves are collected in output order before any text is written.
        var operands = new ArrayBufferWriter<SeqExpression>();
        while (toProcess.Count > 0)
        {
            var item = toProcess.Pop();
            if (item is SeqCallExpression { IgnoreCase: false, Operands: [var i0, var i1] } call && ExpressionLanguage.IsSameOperator(operatorName, call.OperatorName))
            {
                // Because we're building output going from right-to-left, push right-to-left in the working stack
                toProcess.Push(i1);
                toProcess.Push(i0);
            }
            else
            {
                operands.Write([item]);
            }
        }

        // There are always at least two leaves, lhs and rhs, so index 0 exists and the loop writes
        // the rest, each preceded by the operator.
        Parenthesize(operands.WrittenSpan[0]);
        foreach (var rhsExpr in operands.WrittenSpan[1..])
        {
            Append(' ');
            Append(info.Target!);
            Append(' ');
            Parenthesize(rhsExpr);
        }
    }

    /// <summary>
    /// Produces $p0, $p1 and so on; macros, lambdas and let blocks all share this counter.
    /// </summary>
    string AllocateParameter()
    {
        var result = "$p" + _nextParameter;
        _nextParameter++;
        return result;
    }

    /// <summary>
    /// Allocates lazily on first sight, so numbering follows the order in which parameters are
    /// first written.
    /// </summary>
    string GetParameterAllocation(SeqParameterExpression parameter)
    {
        if (_parameterMappings.TryGetValue(parameter, out var result))
            return result;

        result = AllocateParameter();
        _parameterMappings.Add(parameter, result);
        return result;
    }

    /// <summary>
    /// The ignore-case flag alone selects the table; the same name can map differently, for example
    /// Contains to contains or contains_ci.
    /// </summary>
    static bool TryGetOperatorInfo(SeqCallExpression call, out OperatorInfo operatorInfo) => (call.IgnoreCase ? CaseInsensitiveOperators : CaseIndependentOperators).TryGetValue(call.OperatorName, out operatorInfo);

    /// <summary>
    /// Constants, properties, arrays, objects and parameters are written bare, as are calls whose
    /// entry does not require grouping. Everything else is wrapped, including unknown calls,
    /// lambdas and let blocks, so a let block used as an operand appears as "(let {...} in ...)".
    /// </summary>
    void Parenthesize(SeqExpression expr)
    {
        if (expr is SeqConstantExpression or SeqPropertyExpression or SeqArrayExpression or SeqObjectExpression or SeqParameterExpression)
        {
            Transform(expr);
            return;
        }

        if (expr is SeqCallExpression call &&
            TryGetOperatorInfo(call, out var operatorInfo) &&
            !operatorInfo.MustGroup)
        {
            Transform(expr);
            return;
        }

        Append('(');
        Transform(expr);
        Append(')');
    }

    /// <summary>
    /// Dispatches on the runtime type of the constant value, which AppendConstantValue handles.
    /// </summary>
    protected override bool Transform(SeqConstantExpression cx)
    {
        AppendConstantValue(cx.ConstantValue);
        return true;
    }

    /// <summary>
    /// The first character must be '$', '@', '_' or a letter; "2x" is rejected.
    /// </summary>
    static bool IsValidIdentifierFirst(char ch)
    {
        return ch is '$' or '@' or '_' || char.IsLetter(ch);
    }

    /// <summary>
    /// Later characters may also be digits, so "$p0" and "a1" pass.
    /// </summary>
    static bool IsValidIdentifierRest(char ch)
    {
        return IsValidIdentifierFirst(ch) || char.IsDigit(ch);
    }

    /// <summary>
    /// The pattern requires a non-empty string, and keywords are excluded, so "select" is written
    /// quoted.
    /// </summary>
    static bool IsValidIdentifier(string s)
    {
        return s is [var s0, ..] && IsValidIdentifierFirst(s0) && s.All(IsValidIdentifierRest) &&
               !IsNqlKeyword(s);
    }

    static bool IsNqlKeyword(string s)
    {
        return NqlKeywords.Contains(s);
    }

    protected override bool Transform(SeqPropertyExpression px)
    {
        if (px.IsBuiltIn)
        {
            if (BuiltInPropertyEquivalents.TryGetValue(px.PropertyName, out var fallbackIdent))
            {
                Append(fallbackIdent);
                return true;
            }

            Append("undefined()");
            return true;
        }

        var targetExpression = px.PropertyName;
        if (px.PropertyName.StartsWith('@'))
        {
            targetExpression = '@' + targetExpression;
        }

        if (IsValidIdentifier(targetExpression))
        {
            Append(targetExpression);
            return true;
        }

        // Names that are not valid identifiers are read from the current event by string key, so
        // "first name" becomes this()['first name'].
        Append("this()[");
        AppendLiteralString(targetExpression);
        Append(']');
        return true;
    }

    /// <summary>
    /// Text expressions must have been rewritten away by the pipeline before formatting; reaching
    /// this overload is an error.
    /// </summary>
    protected override bool Transform(SeqTextExpression tx)
    {
        throw new ArgumentException("Transformation should have eliminated text expressions by this point.");
    }

    /// <summary>
    /// Some(xs, |x| x &gt; 1) in a new formatter gives "some(xs,|$p0|$p0 &gt; 1)", because the body
    /// refers to the same parameter object and so gets the same name.
    /// </summary>
    protected override bool Transform(SeqLambdaExpression lmx)
    {
        Append('|');
        var sep = "";
        foreach (var parameter in lmx.Parameters)
        {
            Append(sep);
            sep = ",";
            Append(GetParameterAllocation(parameter));
        }

        Append('|');
        Transform(lmx.Body);
        return true;
    }

    /// <summary>
    /// With no bindings only the body is written; otherwise "let {$p0:x,$p1:y} in body", with each
    /// binding's name allocated before its value is written.
    /// </summary>
    protected override bool Transform(SeqBlockExpression block)
    {
        if (block.Bindings.Length == 0) return Transform(block.Body);
        Append("let {");
        var sep = "";
        foreach (var (parameter, e) in block.Bindings)
        {
            Append(sep);
            sep = ",";
            Append(GetParameterAllocation(parameter));
            Append(':');
            Transform(e);
        }

        Append("} in ");
        Transform(block.Body);
        return true;
    }

    protected override bool Transform(SeqParameterExpression prx)
    {
        Append(GetParameterAllocation(prx));
        return true;
    }

    /// <summary>
    /// Variables are never formatted, so any variable left in the tree makes formatting fail.
    /// </summary>
    protected override bool Transform(SeqVariableExpression variable)
    {
        throw new SeqSyntaxErrorException("The variable `" + variable.VariableName + "` is not defined. Variables can only be used in interactive searches and queries; they cannot be used in signals, dashboards, or alerts.");
    }

    /// <summary>
    /// Wildcards must be rewritten away before formatting; the count(*) case is handled earlier, in
    /// the call overload.
    /// </summary>
    protected override bool Transform(SeqWildcardExpression wx)
    {
        throw new ArgumentException("Transformation should have eliminated wildcard expressions by this point.");
    }

    /// <summary>
    /// Elements are written without grouping, since the commas and brackets delimit them.
    /// </summary>
    protected override bool Transform(SeqArrayExpression ax)
    {
        Append('[');
        var sep = "";
        foreach (var element in ax.Elements)
        {
            Append(sep);
            sep = ",";
            Transform(element);
        }

        Append(']');
        return true;
    }

    /// <summary>
    /// A constant string key that is a valid identifier is written bare; other keys are formatted
    /// as expressions, so {'a b': 1} gives {'a b':1}.
    /// </summary>
    protected override bool Transform(SeqObjectExpression ox)
    {
        Append('{');
        var sep = "";
        foreach (var (keyExpr, valueExpr) in ox.Members)
        {
            Append(sep);
            sep = ",";

            if (keyExpr is SeqConstantExpression { ConstantValue: string s } && IsValidIdentifier(s))
            {
                Append(s);
            }
            else
            {
                Transform(keyExpr);
            }

            Append(':');
            Transform(valueExpr);
        }

        Append('}');
        return true;
    }

    /// <summary>
    /// Copies the operand array before replacing the regex constant with the expanded string, so
    /// the caller's operands are not changed. For _Seq_StartsWithPattern with /abc/ the operand
    /// becomes '^abc', and with IgnoreCase it becomes '(?i)^abc'. The string is then written as a
    /// plain literal, not through AppendNativeRegularExpression.
    /// </summary>
    static SeqExpression[] RewritePattern(int arg, string template, SeqExpression[] operands)
    {
        if (operands[arg] is SeqConstantExpression { ConstantValue: Regex rx })
        {
            var expanded = template.Replace("$rx", rx.ToString());
            if (rx.Options.HasFlag(RegexOptions.IgnoreCase))
                expanded = "(?i)" + expanded;

            operands = operands.ToArray();
            operands[arg] = new SeqConstantExpression(expanded);
        }

        return operands;
    }

    /// <summary>
    /// The operand must be a lambda with exactly one parameter; any other expression, lambda or
    /// not, gives a syntax error.
    /// </summary>
    static SeqExpression[] CheckIteratorArity(string operatorName, int iteratorArgIndex, SeqExpression[] operands)
    {
        if (operands[iteratorArgIndex] is SeqLambdaExpression { Parameters.Length: 1 })
            return operands;

        throw new SeqSyntaxErrorException($"The lambda expression provided to `{operatorName}` must accept a single argument.");
    }

    /// <summary>
    /// Only single quotes are escaped, by doubling; backslashes and other characters are copied as
    /// they are.
    /// </summary>
    void AppendLiteralString(string str)
    {
        var qStr = str.Replace("'", "''");
        Append('\'');
        Append(qStr);
        Append('\'');
    }

    /// <summary>
    /// Checks types in a fixed order. Strings and regexes get their own quoting, booleans are
    /// written in lowercase, and Flare.Key goes through its UInt128 form. Other IFormattable values
    /// use the invariant culture, so 1.5 stays "1.5" and does not become "1,5". Arrays and
    /// string-keyed dictionaries recurse, null becomes "null", and any other type throws.
    /// </summary>
    void AppendConstantValue(object? value)
    {
        if (value is string str)
        {
            AppendLiteralString(str);
            return;
        }

        if (value is Regex rx)
        {
            AppendNativeRegularExpression(rx);
            return;
        }

        if (true.Equals(value))
        {
            Append("true");
            return;
        }

        if (false.Equals(value))
        {
            Append("false");
            return;
        }

        if (value is Flare.Key flareKey)
        {
            AppendConstantValue(flareKey.AsUInt128());
            return;
        }

        if (value is IFormattable formattable)
        {
            Append(formattable.ToString(null, CultureInfo.InvariantCulture));
            return;
        }

        if (value is object?[] arr)
        {
            AppendConstantArray(arr);
            return;
        }

        // Keys follow the object-literal rule: bare when they are valid identifiers, quoted
        // otherwise.
        if (value is IReadOnlyDictionary<string, object?> dict)
        {
            Append('{');
            var sep = "";
            foreach (var (key, v) in dict)
            {
                Append(sep);
                sep = ",";

                if (IsValidIdentifier(key))
                {
                    Append(key);
                }
                else
                {
                    AppendConstantValue(key);
                }

                Append(':');
                AppendConstantValue(v);
            }

            Append('}');
            return;
        }

        if (value is not null)
            throw new InvalidOperationException($"Unexpected constant value {value}.");

        Append("null");
    }

    void AppendConstantArray(IEnumerable<object?> arr)
    {
        Append('[');
        var sep = "";
        foreach (var item in arr)
        {
            Append(sep);
            sep = ",";
            AppendConstantValue(item);
        }

        Append(']');
    }

    /// <summary>
    /// Written as a single-quoted string with a "(?i)" prefix when IgnoreCase is set. A backslash
    /// before a space is dropped, so "a\ b" becomes 'a b', while other escapes keep their
    /// backslash, as in 'a\d'; single quotes are doubled and a trailing lone backslash is kept.
    /// </summary>
    void AppendNativeRegularExpression(Regex rx)
    {
        Append('\'');

        if (rx.Options.HasFlag(RegexOptions.IgnoreCase))
            Append("(?i)");

        var wasEscapeSymbol = false;
        var rxStr = rx.ToString();
        for (var i = 0; i < rxStr.Length; ++i)
        {
            var ch = rxStr[i];
            if (ch == '\'')
            {
                Append("''");
                continue;
            }

            if (ch == ' ' && wasEscapeSymbol)
            {
                Append(ch);
                wasEscapeSymbol = false;
                continue;
            }

            if (wasEscapeSymbol)
            {
                Append('\\');
                Append(ch);
                wasEscapeSymbol = false;
                continue;
            }

            if (ch == '\\')
            {
                wasEscapeSymbol = true;
                continue;
            }

            Append(ch);
        }

        if (wasEscapeSymbol)
            Append('\\');

        Append('\'');
    }

    /// <summary>
    /// GetBuffer can return an array longer than the written data, so the span is cut to the stream
    /// length after a final flush.
    /// </summary>
    Span<byte> AsUtf8Bytes()
    {
        _bufferWriter.Flush();
        return _buffer.GetBuffer().AsSpan(0, (int)_buffer.Length);
    }

    /// <summary>
    /// Decodes everything written so far; calling it more than once returns the same text.
    /// </summary>
    public override string ToString()
    {
        return Encoding.UTF8.GetString(AsUtf8Bytes());
    }

    public static void EnableLegacyEventSchemaCompatibility()
    {
        BuiltInPropertyEquivalents["Message"] = "coalesce(@m,@mt)";
        Interlocked.MemoryBarrierProcessWide();
    }

    /// <summary>
    /// Each value is inserted verbatim wherever the built-in appears. Parenthesize writes
    /// properties bare, so any value containing an operator must carry its own parentheses, as
    /// Elapsed and SpanKind do.
    /// </summary>
    static readonly Dictionary<string, string> BuiltInPropertyEquivalents = new()
    {
        ["Properties"] = "seq_properties(this())",
        ["Timestamp"] = "timestamp(id())",
        ["Arrived"] = "sequence(id())",
        ["Level"] = "coalesce(@l,'Information')",
        ["Message"] = "@m",
        ["Exception"] = "@x",
        ["Definitions"] = "@d",
        ["Id"] = "seq_id(id())",
        ["MessageTemplate"] = "@mt",
        ["EventType"] = "coalesce(@i,0)",
        ["Data"] = "this()",
        ["Document"] = "tojson(this())",
        ["TraceId"] = "@tr",
        ["SpanId"] = "@sp",
        ["Resource"] = "@ra",
        ["Scope"] = "@sa",
        ["Start"] = "@st",
        ["ParentId"] = "@ps",
        ["Elapsed"] = "(timestamp(id())-@st)",
        ["SpanKind"] = "(if isdefined(@st) then coalesce(@sk,'Internal') else undefined())",
        ["SpanLinks"] = "@sl",
        ["StructuredMessage"] = "seq_structuredmessage(this())",
    };
}
