/*
 * Holds an immutable pair of bounds and an optional index expression, which Store turns into a
 * native range for reads, deletes and truncation.
 */
namespace Flare.Native;

/// <summary>
/// Defines a range of a collection.
/// </summary>
public struct Range
{
    private readonly Bound _lower;
    private readonly Bound _upper;
    private readonly string? _indexExpression;

    public Range(Bound lower, Bound upper, string? indexExpression = null)
    {
        _lower = lower;
        _upper = upper;
        _indexExpression = indexExpression;
    }

    public Bound Lower => _lower;
    public Bound Upper => _upper;
    public string? IndexExpression => _indexExpression;
}
