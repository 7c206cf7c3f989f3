using Flare.Ffi;
using Flare.Util;
using Result = Flare.Ffi.Result;

namespace Flare;

public static class Global {
    /// Sets the limit for maximum nesting of query expressions.
    public static void SetExpressionNestingLimit(nuint expressionNestingLimit) {
        // The limit is passed straight to the native library with no range check here.
        Bindings.GlobalSetExpressionNestingLimit(expressionNestingLimit, Result.NonSuccessResultHandling.Throw());
    }
}
