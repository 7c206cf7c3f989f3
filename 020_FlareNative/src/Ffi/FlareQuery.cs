namespace Flare.Native.Ffi;

/// <summary>
/// Specification of a query or range.
/// </summary>
/// <param name="now">The current time.</param>
/// <param name="text">Copy-2 textual representation of this data structure.</param>
/// <param name="textLength">Copy-2 textual representation length in bytes.</param>
/// <param name="lower">The lower bound.</param>
/// <param name="upper">The upper bound.</param>
/// <param name="ordering">Whether the overall results should be ordered, and if yes, how.</param>
/// <param name="indexExpression">Copy-2 source representation (i.e. textual) of an index expression.</param>
/// <param name="indexExpressionLength">Copy-2 source representation length.</param>
public struct FlareQuery(
    Key now, nint text, nuint textLength,
    Bound lower, Bound upper,
    Ordering ordering,
    nint indexExpression, nuint indexExpressionLength)
{
    /// <summary>
    /// All fields are read-only, so a query cannot be changed after it is built. The text fields
    /// are raw pointers with lengths in bytes, and the memory they point to must stay alive while
    /// the struct is in use.
    /// </summary>
    private readonly Key _now = now;
    private readonly nint _text = text;
    private readonly nuint _textLength = textLength;
    private readonly Bound _lower = lower;
    private readonly Bound _upper = upper;
    private readonly Ordering _ordering = ordering;
    private readonly nint _indexExpression = indexExpression;
    private readonly nuint _indexExpressionLength = indexExpressionLength;

    /// <summary>
    /// The current time.
    /// </summary>
    public Key Now => _now;

    /// <summary>
    /// Copy-2 textual representation of this data structure.
    /// </summary>
    public nint Text => _text;

    /// <summary>
    /// Copy-2 textual representation length in bytes.
    /// </summary>
    public nuint TextLength => _textLength;

    /// <summary>
    /// The lower bound.
    /// </summary>
    public Bound Lower => _lower;

    /// <summary>
    /// The upper bound.
    /// </summary>
    public Bound Upper => _upper;

    /// <summary>
    /// Whether the overall results should be ordered, and if yes, how.
    /// </summary>
    public Ordering Ordering => _ordering;

    /// <summary>
    /// Copy-2 source representation (i.e. textual) of an index expression.
    /// </summary>
    public nint IndexExpression => _indexExpression;

    /// <summary>
    /// Copy-2 source representation length.
    /// </summary>
    public nuint IndexExpressionLength => _indexExpressionLength;
}
