/*
 * Turns an index definition into the parts of a native index statement: a native filter expression
 * and quoted literals for its kind and encoding. The definition's lazy expression is forced,
 * planned against the Stream schema and rejected if nondeterministic. Only then are the parts
 * formatted. Failures, including exceptions thrown while building the lazy expression, come back
 * as a false result with the exception in the out parameter instead of being thrown.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using Flare;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Native;
using Serilog;

namespace Seq.Engine.Indexes;

internal static class IndexDefinitionFormatter
{
    public static bool FormatNativeIndexParameters(
        IndexDefinition indexDefinition,
        [NotNullWhen(true)] out string? nativeExpression,
        [NotNullWhen(true)] out string? indexKindLiteral,
        [NotNullWhen(true)] out string? indexEncodingLiteral,
        out Exception? exception)
    {
        FilterPlan filterPlan;
        try
        {
            // Reading Value forces the lazy expression here, inside the try, so errors raised
            // while building it are reported rather than thrown.
            filterPlan = FilterPlanner.Plan(indexDefinition.Expression.Value, StorageSchema.Stream);

            // Determinism is checked on the planned expression, which is also the expression that
            // is formatted, not on the raw definition.
            if (FilterExpressionDeterminism.IsNondeterministic(filterPlan.Expression))
            {
                exception = new ArgumentException("Index expressions must be deterministic.");
                indexEncodingLiteral = nativeExpression = indexKindLiteral = null;
                return false;
            }

            // An undefined kind or encoding throws inside the try, so the caller sees false and an
            // ArgumentException.
            indexKindLiteral = SeqExpressionNativeQueryFormatter.FormatConstantString(ToNativeEncodingLiteral(indexDefinition.Kind));
            indexEncodingLiteral = SeqExpressionNativeQueryFormatter.FormatConstantString(ToNativeEncodingLiteral(indexDefinition.Encoding));

            nativeExpression = SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression(filterPlan.Expression);
            exception = null;
            return true;
        }
        catch (Exception ex)
        {
            exception = ex;
            indexEncodingLiteral = nativeExpression = indexKindLiteral = null;
            return false;
        }
    }

    /// <summary>
    /// Enum.IsDefined rejects values cast from arbitrary integers that have no named member.
    /// </summary>
    static string ToNativeEncodingLiteral(IndexEncoding encoding)
    {
        if (!Enum.IsDefined(typeof(IndexEncoding), encoding))
            throw new ArgumentException($"The index encoding {encoding} is not valid.");

        // NZHex32Murmur3Members becomes "members(nzhex32murmur3)", while every other defined
        // encoding becomes its lowercase member name.
        return encoding switch
        {
            IndexEncoding.NZHex32Murmur3Members => "members(nzhex32murmur3)",
            _ => encoding.ToString().ToLowerInvariant()
        };
    }

    static string ToNativeEncodingLiteral(IndexKind kind)
    {
        if (!Enum.IsDefined(typeof(IndexKind), kind))
            throw new ArgumentException($"The index kind {kind} is not valid.");

        return kind.ToString().ToLowerInvariant();
    }
}
