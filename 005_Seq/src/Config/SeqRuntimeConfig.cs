/*
 * Resolves the expression nesting limits. The general limit falls back to 80, and the
 * storage-engine limit falls back to twice the resolved general limit.
 */
using System.ComponentModel;

#nullable enable

namespace Seq.Config;

class SeqRuntimeConfig
{
    [Description("The nesting limit applied to expressions in queries and filters. Higher values may allow very complex queries to cause server crashes. The default is platform-dependent.")]
    public uint? ExpressionNestingLimit { get; set; }

    [Description("The nesting limit applied to expressions in queries and filters executed in the underlying storage engine. Higher values may allow very complex queries to cause server crashes. The default is based on `runtime.expressionNestingLimit` (`SEQ_RUNTIME_EXPRESSIONNESTINGLIMIT`).")]
    public uint? NativeExpressionNestingLimit { get; set; }

    const uint DefaultNestingLimit = 80;

    public uint GetExpressionNestingLimit()
    {
        return ExpressionNestingLimit ?? DefaultNestingLimit;
    }

    public uint GetNativeExpressionNestingLimit()
    {
        // With both limits unset this gives 160; with ExpressionNestingLimit set to 50 it gives
        // 100; an explicit native value is used as is.
        return NativeExpressionNestingLimit ?? GetExpressionNestingLimit() * 2;
    }
}
