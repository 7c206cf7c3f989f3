namespace Flare.Native.Ffi;

/// <summary>
/// Specification of a range including index partitions.
/// </summary>
/// <param name="lower">The lower bound.</param>
/// <param name="upper">The upper bound.</param>
/// <param name="indexExpression">Copy-2 source representation (i.e. textual) of an index expression.</param>
/// <param name="indexExpressionLength">Copy-2 source representation length.</param>
public struct FlareRange(Bound lower, Bound upper, nint indexExpression, nuint indexExpressionLength)
{
    /// <summary>
    /// The index expression is a pointer plus a byte length that this struct does not own, so the
    /// memory behind it must outlive every use of the range.
    /// </summary>
    private readonly Bound _lower = lower;
    private readonly Bound _upper = upper;
    private readonly nint _indexExpression = indexExpression;
    private readonly nuint _indexExpressionLength = indexExpressionLength;

    /// <summary>
    /// The lower bound.
    /// </summary>
    public Bound Lower => _lower;

    /// <summary>
    /// The upper bound.
    /// </summary>
    public Bound Upper => _upper;

    /// <summary>
    /// Copy-2 source representation (i.e. textual) of an index expression.
    /// </summary>
    public nint IndexExpression => _indexExpression;

    /// <summary>
    /// Copy-2 source representation length.
    /// </summary>
    public nuint IndexExpressionLength => _indexExpressionLength;
}
